/*
 * Re-runs completion on each activity of a workflow, in ascending TotalSequence order, so the
 * workflow state is rebuilt from its activities.
 */
using System.Linq.Expressions;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow
{
    /// <summary>
    /// Provides helper methods for workflow manipulation operations.
    /// </summary>
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Recompletes all activities in a workflow to recalculate the workflow state.
        /// </summary>
        public async Task RecompleteActivities(IWorkflow<TKey> Workflow)
        {
            // If AllowsActivityUpdates returns false, the method does nothing.
            if (AllowsActivityUpdates(Workflow))
            {
                // The inner join drops activities with no matching template. ToList loads the rows
                // before any completion runs.
                var rows = db.WorkflowActivity
                    .Join(db.WorkflowActivityTemplate,
                        a => a.WorkflowActivityTemplateID,
                        at => at.IDWorkflowActivityTemplate,
                        (a, at) => new { a, at })
                    .Where(w => w.a.WorkflowID == Workflow.IDWorkflow)
                    .OrderBy(w => w.a.TotalSequence)
                    .ToList();

                // Each call is awaited before the next, which keeps the sequence order.
                // DateTime.Now is local time and is read again for each activity.
                foreach (var d in rows)
                    await CompleteActivity(d.a.WorkflowID, d.at.IDWorkflowActivityTemplate, null, DateTime.Now);
            }
        }
    }
}
