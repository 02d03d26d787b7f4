using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow.Helpers
{
    /// <summary>
    /// Status rules applied to a loaded activity grid whose Parent links are set.
    /// </summary>
    public static class RuleBasedWorkflowTransitionEngine<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// A completed parent with a child that is neither completed nor skipped is shown as not
        /// completed again, and so is each completed ancestor above it.
        /// </summary>
        public static void ResetParentToNotCompleted(List<WorkflowActivityViewModel<TKey>> activities)
        {
            foreach (var open in activities.Where(a => !a.IsCompleted && !a.IsSkipped))
            {
                for (var p = open.Parent; p != null && p.IsCompleted; p = p.Parent)
                    p.CompletedDate = null;
            }
        }
    }
}
