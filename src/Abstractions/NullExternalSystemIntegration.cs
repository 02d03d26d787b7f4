using Talrenia.Workflow.Dtos;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Default implementation that performs no external operations.
/// </summary>
public class NullExternalSystemIntegration<TKey> : IExternalSystemIntegration<TKey> where TKey : struct, IEquatable<TKey>
{
    public Task OnActivityStartedAsync(WorkflowActivityDto<TKey> activity, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnActivityCompletedAsync(WorkflowActivityDto<TKey> activity, CancellationToken cancellationToken = default) => Task.CompletedTask;

    // Default: no external system handles the event.
    public Task<bool> ProcessExternalEventAsync(string eventType, object eventData, CancellationToken cancellationToken = default) => Task.FromResult(false);
}
