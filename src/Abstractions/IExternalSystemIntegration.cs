using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Interface for integrating workflows with external business systems.
/// 
/// External systems can be CRM, billing systems, customer portals, etc.
/// This interface allows bidirectional communication:
/// - Workflow notifies external systems of activity completions
/// - External systems can trigger workflow events
/// 
/// Example implementations:
/// - BillingSystemIntegration: Process payments when activity completes
/// - CRMIntegration: Update customer records based on workflow stage
/// - EmailIntegration: Send notifications when activities complete
/// </summary>
public interface IExternalSystemIntegration<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Called when a workflow activity is started
    /// </summary>
    Task OnActivityStartedAsync(
        Dtos.WorkflowActivityDto<TKey> activity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Called when a workflow activity is marked complete
    /// </summary>
    Task OnActivityCompletedAsync(
        Dtos.WorkflowActivityDto<TKey> activity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Called from external system to trigger workflow event
    /// </summary>
    Task<bool> ProcessExternalEventAsync(
        string eventType,
        object eventData,
        CancellationToken cancellationToken = default);
}
