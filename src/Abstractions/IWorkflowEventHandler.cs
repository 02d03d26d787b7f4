using Talrenia.Common.Models;
using Talrenia.Workflow.Dtos;

namespace Talrenia.Workflow.Abstractions
{
    /// <summary>
    /// Interface for handling workflow events.
    /// Projects implement this to receive notifications about workflow changes.
    /// </summary>
    public interface IWorkflowEventHandler<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Called when an activity is completed
        /// </summary>
        Task OnActivityCompletedAsync(WorkflowActivityDto<TKey> activity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when a workflow is paused
        /// </summary>
        Task OnWorkflowPausedAsync(int workflowId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when a workflow is resumed from paused state
        /// </summary>
        Task OnWorkflowResumedAsync(int workflowId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when a plugin activity is inserted
        /// </summary>
        Task OnPluginInsertedAsync(int workflowId, int templateId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when a workflow is cancelled
        /// </summary>
        Task OnWorkflowCancelledAsync(int workflowId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when an activity is assigned to a new contact
        /// </summary>
        Task OnActivityAssignedAsync(WorkflowActivityDto<TKey> activity, TKey? previousContactId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when an activity is started
        /// </summary>
        Task OnActivityStartedAsync(WorkflowActivityDto<TKey> activity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when a new workflow instance is created
        /// </summary>
        Task OnWorkflowCreatedAsync(int workflowId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when a workflow is completed
        /// </summary>
        Task OnWorkflowCompletedAsync(int workflowId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when activity dates are recalculated
        /// </summary>
        Task OnDatesRecalculatedAsync(int workflowId, IReadOnlyList<int> affectedActivityIds, CancellationToken cancellationToken = default);
    }
}
