namespace Talrenia.Workflow
{
    /// <summary>
    /// Thrown when a workflow that is being started has no activity steps.
    /// </summary>
    public class NoActivityStepsInTheWorkflowException : Exception
    {
        public NoActivityStepsInTheWorkflowException() : base("The workflow has no activity steps.") { }
    }
}
