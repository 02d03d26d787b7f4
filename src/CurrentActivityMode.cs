namespace Talrenia.Workflow;

/// <summary>
/// Determines how the workflow tree picks the "current" activity for a given state.
/// </summary>
public enum CurrentActivityMode
{
    /// <summary>
    /// Current does not advance past a parent while the parent still has
    /// open children. The parent stays current until every child reaches a terminal state.
    /// </summary>
    ParentRemainsCurrent = 0,

    /// <summary>
    /// Current advances past a parent that still has open children, in favour of
    /// an unblocked child activity.
    /// </summary>
    SkipParentsWithOpenChildren = 1,
}
