namespace Talrenia.Workflow;

/// <summary>
/// Constants for workflow status values
/// </summary>
public static class WorkflowStatus
{
    /// <summary>
    /// These strings are compared as plain text, so stored values must match the exact spelling and
    /// case.
    /// </summary>
    public const string Active = "Active";
    public const string Paused = "Paused";
    public const string Cancelled = "Cancelled";
    public const string Completed = "Completed";
}
