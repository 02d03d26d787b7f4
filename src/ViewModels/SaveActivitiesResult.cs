using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// Summary of saved activities (StartedActivities = activities flipped to "Started";
    /// CompletedActivities = activities flipped to "Complete").
    /// CurrentWorkflowActivity is the current activity, if applicable.
    /// </summary>
    public class SaveActivitiesResult<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Null when no current activity applies.
        /// </summary>
        public IWorkflowActivity<TKey>? CurrentWorkflowActivity { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add or enumerate without checks.
        /// </summary>
        public List<IWorkflowActivity<TKey>> StartedActivities { get; set; } = new();

        public List<IWorkflowActivity<TKey>> CompletedActivities { get; set; } = new();
    }
}
