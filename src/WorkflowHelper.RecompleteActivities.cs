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
            // Workflows that no longer allow activity updates are left unchanged.
            if (AllowsActivityUpdates(Workflow))
            {
                GenericDbSet<IWorkflowActivity<TKey>> ActivitiesDB = db.WorkflowActivity;
                GenericDbSet<IWorkflowActivityTemplate> ActivityTemplatesDB = db.WorkflowActivityTemplate;

                // ToList materializes the joined rows before the loop, so CompleteActivity's own
                // database work does not run while this query is still being read.
                var dataS = ActivitiesDB
                    .Join(ActivityTemplatesDB,
                        a => a.WorkflowActivityTemplateID,
                        at => at.IDWorkflowActivityTemplate,
                        (a, at) => new { a = a, at = at })
                    .Where(w => w.a.WorkflowID == Workflow.IDWorkflow)
                    .OrderBy(w => w.a.TotalSequence)
                    .Select(w => new { w.a, w.at }).ToList();

                // Runs in TotalSequence order so each completion sees the earlier activities
                // already completed. Every call uses one DateTime.Now read per iteration, so
                // timestamps rise slightly across activities.
                foreach (var d in dataS)
                    await CompleteActivity(d.a.WorkflowID, d.at.IDWorkflowActivityTemplate, null, DateTime.Now);
            }
        }
    }
}
