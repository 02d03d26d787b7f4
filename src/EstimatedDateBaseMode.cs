namespace Talrenia.Workflow;

/// <summary>
/// Determines how the base date is obtained when calculating EstimatedStartDate
/// </summary>
public enum EstimatedDateBaseMode
{
    /// <summary>
    /// Use the preceding activity's CompletedDate if available,
    /// otherwise fall back to ReferenceDate (useful for loose coupling where activities
    /// in a workflow may not be sequential)
    /// </summary>
    CompletedDateWithFallback = 0,

    /// <summary>
    /// Use only the preceding activity's CompletedDate (strict sequentiality)
    /// </summary>
    CompletedDateOnly = 1
}
