namespace Talrenia.Workflow;

/// <summary>
/// Determines the estimated completion date calculation mode
/// </summary>
public enum WorkflowEstimationMode
{
    /// <summary>
    /// Defines estimated dates for all activities when workflow starts.
    /// Sequence: Activity1 → Activity2 → Activity3...
    /// Each activity's estimated date calculated from reference date + previous durations
    /// </summary>
    AllActivitiesUpfront = 0,

    /// <summary>
    /// Calculates estimated date only for the next activity when previous completes.
    /// Sequential dependency: Next activity can only start after previous completes
    /// </summary>
    SequentialOnCompletion = 1
}
