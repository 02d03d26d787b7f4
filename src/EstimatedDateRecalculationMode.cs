namespace Talrenia.Workflow;

/// <summary>
/// Determines when the estimated start date of dependent activities is re-evaluated.
/// </summary>
public enum EstimatedDateRecalculationMode
{
    /// <summary>
    /// Re-evaluate only when an upstream activity completes, or when the date is missing.
    /// </summary>
    OnCompletionOrMissing = 0,

    /// <summary>
    /// Re-evaluate whenever any upstream activity has changes persisted,
    /// in addition to the conditions of OnCompletionOrMissing.
    /// </summary>
    Always = 1
}
