using Microsoft.EntityFrameworkCore;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow
{
    /// <summary>
    /// Record lookups and overridable rules that the other WorkflowHelper files share.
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
        /// The first row of the query that also passes the in-memory predicate, or null.
        /// </summary>
        private static T? FirstOrDefault<T>(IQueryable<T> query, Func<T, bool> predicate) where T : class
            => query.AsEnumerable().FirstOrDefault(predicate);

        /// <summary>
        /// The workflow a record's activities of the given templates belong to, and those
        /// activities' IDs; a null or empty template list stands for all of the record's activities.
        /// </summary>
        private async Task<(int? parent, List<int> workflowActivityIDs)> GetWorkflowParentActivityPairs(int RecordID, string TableName, List<int>? ActivityTemplateIDs)
        {
            if (ActivityTemplateIDs is not { Count: > 0 })
                ActivityTemplateIDs = await db.WorkflowActivity
                    .Join(db.Workflow, a => a.WorkflowID, w => w.IDWorkflow, (a, w) => new { a, w })
                    .Where(x => x.w.RecordID.Equals(RecordID) && x.w.TableName == TableName)
                    .Select(x => x.a.WorkflowActivityTemplateID).Distinct().ToListAsync();
            var activities = await FindWorkflowConfigAsync(RecordID, TableName, ActivityTemplateIDs);
            return (activities.Select(a => (int?)a.WorkflowID).FirstOrDefault(), activities.Select(a => a.IDWorkflowActivity).ToList());
        }

        /// <summary>
        /// A cancelled workflow keeps its status.
        /// </summary>
        protected virtual bool AllowsScenarioUpdates(IWorkflow<TKey> workflow) => workflow.WorkflowStatusSys != "Cancelled";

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
