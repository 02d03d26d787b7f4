namespace Talrenia.Workflow
{
    /// <summary>
    /// The mode a generated workflow starts in (GenerateWorkflow's workflowMode).
    /// </summary>
    public enum WorkflowActivityStatus
    {
    }
}
