/*
 * Moves a workflow's activities forward or back by editing entities loaded through the `db`
 * context. CompleteActivity loads the workflow's activities in Sequence order and marks the given
 * activity and any earlier open ones as completed. It then starts the activity after the given
 * one. ReturnToActivity clears dates from the last activity backwards until it reaches the
 * activity built from the given template. Both do nothing unless AllowsActivityUpdates accepts the
 * workflow, and neither calls SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Reinforced.Typings.Attributes;
using Talrenia.Common;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        [TsIgnore]
        async public Task CompleteActivity(IWorkflowActivity<TKey> WorkflowActivity)
        {
            // The workflow is found through the argument's WorkflowID; if none exists, nothing
            // changes.
            var workflow = await db.Workflow.FirstOrDefaultAsync(w => w.IDWorkflow == WorkflowActivity.WorkflowID);


            if (workflow != null && AllowsActivityUpdates(workflow))
            {
                var listWorkflowActivities = await db.WorkflowActivity
                    .Where(a => a.WorkflowID == WorkflowActivity.WorkflowID)
                    .OrderBy(a => a.Sequence)
                    .ToListAsync();

                // The argument is matched by ID to the tracked entity in the loaded list, and that
                // entity is the one updated.
                var workflowActivity = listWorkflowActivities.Where(wa => wa.IDWorkflowActivity == WorkflowActivity.IDWorkflowActivity).FirstOrDefault();
                if (workflowActivity != null)
                {
                    bool found = false;
                    for (int i = 0; i < listWorkflowActivities.Count; i++)
                    {
                        var activity = listWorkflowActivities[i];
                        if (!found)
                        {
                            // For example, with sequences 1 to 4, 1 and 2 open and target 3: 1 is
                            // completed and 2 started, then 2 is completed and 3 started, then 3
                            // is completed.
                            if (activity.Sequence < WorkflowActivity.Sequence && activity.CompletedDate == null && activity.SkippedDate == null)
                            {
                                activity.CompletedDate = DateTime.Now;
                                if (i + 1 < listWorkflowActivities.Count)
                                {
                                    listWorkflowActivities[i + 1].StartedDate = DateTime.Now;
                                }
                            }

                            if (activity.IDWorkflowActivity == workflowActivity.IDWorkflowActivity)
                            {
                                activity.CompletedDate = DateTime.Now;
                                found = true;
                            }
                        }
                        else
                        {
                            // Only the first activity after the target gets a StartedDate, then
                            // the loop stops.
                            activity.StartedDate = DateTime.Now;
                            break;
                        }
                    }
                }
            }
        }

        [TsIgnore]
        async public Task ReturnToActivity(int IDWorkflow, int IDWorkflowActivityTemplate)
        {
            var workflow = await db.Workflow.FirstOrDefaultAsync(a => a.IDWorkflow == IDWorkflow);


            if (AllowsActivityUpdates(workflow))
            {
                var listWorkflowActivities = await (from a in db.WorkflowActivity
                                                    join at in db.WorkflowActivityTemplate on a.WorkflowActivityTemplateID equals at.IDWorkflowActivityTemplate
                                                    where a.WorkflowID == IDWorkflow
                                                    orderby a.TotalSequence descending
                                                    select new { a, at })
                    .ToListAsync();

                // With TotalSequence 5, 4, 3 and the target at 3, activities 5 and 4 lose all
                // three dates. Activity 3 loses its completed and skipped dates but keeps
                // StartedDate, because the break comes before that line.
                foreach (var item in listWorkflowActivities)
                {
                    item.a.CompletedDate = null;
                    item.a.SkippedDate = null;
                    if (item.at.IDWorkflowActivityTemplate == IDWorkflowActivityTemplate)
                    {
                        break;
                    }
                    item.a.StartedDate = null;
                }
            }
        }
    }
}
