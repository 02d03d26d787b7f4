using System.Threading;
using System.Threading.Tasks;
using Talrenia.Workflow.Dtos;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Interface for resolving activity responsibility/assignment to a contact.
/// 
/// Implementations decide which contact an activity should be assigned to.
/// This allows pluggable logic for different business scenarios.
/// 
/// Examples of implementations:
/// - Manual: Contact assigned before workflow creation
/// - Functional: System determines based on workflow context (customer's assigned handler, etc)
/// - Server Validation: Verify contact has permission for activity
/// - Default Fallback: Use template's default contact
/// </summary>
public interface IContactResolver<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Resolves the contact that should be responsible for an activity
    /// </summary>
    Task<ContactAssignment<TKey>?> ResolveContactAsync(
        int workflowId,
        int activityTemplateId,
        CancellationToken cancellationToken = default);
}
