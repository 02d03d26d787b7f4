/*
 * Gives IWorkflowEventHandler an implementation that does nothing: every notification returns an
 * already completed task, reads none of its arguments and records nothing. Registered in place of
 * a real handler, it lets library code raise events without checking whether anyone listens, and
 * awaiting any of them finishes at once.
 */
using Talrenia.Workflow.Dtos;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Default implementation that ignores every workflow event.
/// </summary>
public class NullWorkflowEventHandler<TKey> : IWorkflowEventHandler<TKey> where TKey : struct, IEquatable<TKey>
{
    public Task OnActivityCompletedAsync(WorkflowActivityDto<TKey> activity, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnWorkflowPausedAsync(int workflowId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnWorkflowResumedAsync(int workflowId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnPluginInsertedAsync(int workflowId, int templateId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnWorkflowCancelledAsync(int workflowId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// A null previousContactId is accepted and, like every other argument here, never read.
    /// </summary>
    public Task OnActivityAssignedAsync(WorkflowActivityDto<TKey> activity, TKey? previousContactId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnActivityStartedAsync(WorkflowActivityDto<TKey> activity, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnWorkflowCreatedAsync(int workflowId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OnWorkflowCompletedAsync(int workflowId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// The affected IDs are never read, so an empty list is accepted like any other.
    /// </summary>
    public Task OnDatesRecalculatedAsync(int workflowId, IReadOnlyList<int> affectedActivityIds, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
