using Talrenia.Common.Models;
using Talrenia.Workflow.Dtos;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Default implementation that returns empty contact assignment.
/// </summary>
public class NullContactResolver<TKey> : IContactResolver<TKey> where TKey : struct, IEquatable<TKey>
{
    public Task<ContactAssignment<TKey>> ResolveContactAsync(
        int workflowId,
        int activityTemplateId,
        CancellationToken cancellationToken = default)
    {
        // Default: return empty contact assignment
        return Task.FromResult(new ContactAssignment<TKey>());
    }
}
