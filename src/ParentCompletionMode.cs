namespace Talrenia.Workflow;

/// <summary>
/// Determines how a parent activity is treated when its last child completes via ActivitySetComplete.
/// </summary>
public enum ParentCompletionMode
{
    /// <summary>
    /// Backfill CompletedDate / CompleteActivityFlag / State on the parent (default).
    /// </summary>
    BackfillDatesFlag = 0,

    /// <summary>
    /// Treat the parent's template activity definition as authoritative and complete
    /// the parent through ActivitySetComplete with that definition.
    /// </summary>
    CompletesParentTemplate = 1,
}
