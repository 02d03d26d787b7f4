using Microsoft.EntityFrameworkCore;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow
{
    /// <summary>
    /// Members that the other WorkflowHelper files call and that no file holds.
    /// </summary>
    public partial class WorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Stages the removal of every workflow attached to the record; the caller saves.
        /// </summary>
        public virtual async Task DeleteWorkflow(string TableName, TKey RecordID)
        {
            var ids = await db.Workflow.Where(a => a.RecordID.Equals(RecordID) && a.TableName == TableName).Select(a => a.IDWorkflow).ToListAsync();
            foreach (var id in ids)
                await DeleteWorkflowByIDAsync(id);
        }

        /// <summary>
        /// Whether LoadWorkflowActivities fills estimated dates from the activity templates'
        /// backfill offsets; true for every existing workflow.
        /// </summary>
        protected virtual bool UsesTemplateEstimates(IWorkflow<TKey> workflow) => workflow != null;

        /// <summary>
        /// The date an activity is skipped on: its own skipped date, else its parent's completed
        /// date, else now.
        /// </summary>
        protected virtual DateTime? GetSkippedDateBinding(IWorkflow<TKey> workflow, List<WorkflowActivityViewModel<TKey>> activities, WorkflowActivityViewModel<TKey> activity)
            => activity.SkippedDate ?? activity.Parent?.CompletedDate ?? DateTime.Now;
    }
}
