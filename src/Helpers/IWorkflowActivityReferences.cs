using Talrenia.Common.Models;

namespace Talrenia.Workflow.Helpers
{
    /// <summary>
    /// Helper interface for clearing foreign key references on workflow activities
    /// before removal from the database context.
    /// </summary>
    public interface IWorkflowActivityReferences<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Clears ParentWorkflowActivityId and FromWorkflowActivityId foreign keys
        /// for all activities within the provided collection.
        /// This allows safe removal from the database context.
        /// </summary>
        /// <param name="activities">Collection of activities to clear references for</param>
        Task ClearAsync(IEnumerable<IWorkflowActivity<TKey>> activities);
    }
}
