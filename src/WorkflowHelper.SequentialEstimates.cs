/*
 * Moves a workflow forward after one of its activities finishes by choosing the next unfinished
 * activity and giving it an estimated date. The method reads the finished activity and its
 * workflow through the shared db context. It looks first among the finished activity's own
 * children, ordered by Sequence, and then among later activities, ordered by TotalSequence. It
 * passes the chosen row and its two template rows to CalculateEstimatedDate. The estimate, plus a
 * start date when none is set, is written back with one SaveChangesAsync call, and each step logs
 * through Logger only when Logger is not null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Common.Models;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// completedDate serves both as the base date for the estimate and as the start date that
        /// may be set, so the caller should pass the actual completion time.
        /// </summary>
        public async Task RecalculateNextActivitySequentialAsync(int completedActivityID, DateTime completedDate)
        {
            Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync ENTER: completedActivityID={completedActivityID}, completedDate={completedDate}", completedActivityID, completedDate);

            var completedActivity = await db.WorkflowActivity.FirstOrDefaultAsync(x => x.IDWorkflowActivity == completedActivityID);

            // A missing activity ends the call after a warning and throws no exception, so callers
            // learn of it only from the log; the same holds for a missing workflow below.
            if (completedActivity == null)
            {
                Logger?.LogWarning("[DEBUG] RecalculateNextActivitySequentialAsync: completedActivity NOT FOUND for ID={ID}", completedActivityID);
                return;
            }

            Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: completedActivity found - WorkflowID={WorkflowID}, TotalSequence={TotalSequence}, ParentID={ParentID}",
                completedActivity.WorkflowID, completedActivity.TotalSequence, completedActivity.ParentWorkflowActivityID);

            var workflowInstance = await db.Workflow.FirstOrDefaultAsync(a => a.IDWorkflow == completedActivity.WorkflowID);

            if (workflowInstance == null)
            {
                Logger?.LogWarning("[DEBUG] RecalculateNextActivitySequentialAsync: workflowInstance NOT FOUND for WorkflowID={WorkflowID}", completedActivity.WorkflowID);
                return;
            }

            Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: workflowInstance found - WorkflowTemplateID={WorkflowTemplateID}", workflowInstance.WorkflowTemplateID);

            // Each activity is joined to its activity template and then to the template-activity
            // row matched on the activity template ID and a workflow template ID. That workflow
            // template ID is the activity's PluginWorkflowTemplateID when set, otherwise the
            // instance's WorkflowTemplateID. For example, a plugin ID of 7 matches the row with
            // WorkflowTemplateID 7, while null matches the instance's own template. These are
            // inner joins, so an activity with no such row can never be chosen.
            var activitiesInWorkflow = db.WorkflowActivity.Join(db.WorkflowActivityTemplate,
                                                                 wa => wa.WorkflowActivityTemplateID,
                                                                 wat => wat.IDWorkflowActivityTemplate,
                                                                 (wa, wat) => new { wa, wat })
                                                         .Join(db.WorkflowTemplateActivity,
                                                               x => new { WorkflowActivityTemplateID = (int?)x.wa.WorkflowActivityTemplateID, WorkflowTemplateID = x.wa.PluginWorkflowTemplateID ?? workflowInstance.WorkflowTemplateID },
                                                               wta => new { wta.WorkflowActivityTemplateID, wta.WorkflowTemplateID },
                                                               (x, wta) => new { x.wa, x.wat, wta })
                                                         .Where(x => x.wa.WorkflowID == completedActivity.WorkflowID 
                                                                && x.wa.ParentWorkflowActivityID == completedActivityID
                                                                && x.wa.CompletedDate == null)
                                                         .OrderBy(x => x.wa.Sequence);

            // The query only runs here; the unfinished direct child of the finished activity with
            // the lowest Sequence wins.
            var nextActivity = await activitiesInWorkflow
                .Select(x => new { WorkflowActivity = x.wa, WorkflowActivityTemplate = x.wat, WorkflowTemplateActivity = x.wta })
                .FirstOrDefaultAsync();

            if (nextActivity != null)
            {
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: CHILD found (Priority 1) - ID={ID}, Sequence={Sequence}, Description={Description}, PluginTemplateID={PluginTemplateID}",
                    nextActivity.WorkflowActivity.IDWorkflowActivity, nextActivity.WorkflowActivity.Sequence,
                    nextActivity.WorkflowActivityTemplate.Description, nextActivity.WorkflowActivity.PluginWorkflowTemplateID);
            }
            else
            {
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: No children found, falling back to TotalSequence lookup");
            }

            // This fallback runs only when the finished activity has no unfinished child that
            // survives the joins.
            if (nextActivity == null)
            {
                // The joins are the same as in the child query, but the filter takes unfinished
                // activities anywhere in the workflow whose TotalSequence is strictly greater than
                // the finished one's. For example, if the activity finished at TotalSequence 4, 5
                // is already completed, and 6 and 9 are open, then 6 is chosen. An open activity
                // that also sits at 4 is skipped.
                activitiesInWorkflow = db.WorkflowActivity.Join(db.WorkflowActivityTemplate,
                                                                 wa => wa.WorkflowActivityTemplateID,
                                                                 wat => wat.IDWorkflowActivityTemplate,
                                                                 (wa, wat) => new { wa, wat })
                                                         .Join(db.WorkflowTemplateActivity,
                                                               x => new { WorkflowActivityTemplateID = (int?)x.wa.WorkflowActivityTemplateID, WorkflowTemplateID = x.wa.PluginWorkflowTemplateID ?? workflowInstance.WorkflowTemplateID },
                                                               wta => new { wta.WorkflowActivityTemplateID, wta.WorkflowTemplateID },
                                                               (x, wta) => new { x.wa, x.wat, wta })
                                                         .Where(x => x.wa.WorkflowID == completedActivity.WorkflowID 
                                                                && x.wa.TotalSequence > completedActivity.TotalSequence 
                                                                && x.wa.CompletedDate == null)
                                                         .OrderBy(x => x.wa.TotalSequence);

                nextActivity = await activitiesInWorkflow
                                 .Select(x => new { WorkflowActivity = x.wa, WorkflowActivityTemplate = x.wat, WorkflowTemplateActivity = x.wta })
                                 .FirstOrDefaultAsync();
            }

            if (nextActivity == null)
            {
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: NO nextActivity found. Query params: WorkflowID={WorkflowID}, TotalSequence>{TotalSequence}, ParentID={ParentID}",
                    completedActivity.WorkflowID, completedActivity.TotalSequence, completedActivity.ParentWorkflowActivityID);
            }
            else
            {
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: nextActivity FOUND - ID={ID}, TotalSequence={TotalSequence}, Description={Description}, HoursFrom={HoursFrom}, PluginTemplateID={PluginTemplateID}",
                    nextActivity.WorkflowActivity.IDWorkflowActivity, nextActivity.WorkflowActivity.TotalSequence,
                    nextActivity.WorkflowActivityTemplate.Description, nextActivity.WorkflowTemplateActivity.HoursFrom,
                    nextActivity.WorkflowActivity.PluginWorkflowTemplateID);
            }

            if (nextActivity != null)
            {
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: Calling CalculateEstimatedDate with baseDate={baseDate}", completedDate);
                // The workflow instance, both template rows and the chosen activity are handed
                // over together; of the result, only EstimatedDate is stored, and BaseDate is just
                // logged.
                var calcResult = await CalculateEstimatedDate(completedDate, workflowInstance, nextActivity.WorkflowActivityTemplate, nextActivity.WorkflowTemplateActivity, nextActivity.WorkflowActivity);
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: CalculateEstimatedDate returned EstimatedDate={EstimatedDate}, BaseDate={BaseDate}",
                    calcResult.EstimatedDate, calcResult.BaseDate);
                // Saving depends on this activity being tracked by the context from the query
                // above; without tracking, SaveChangesAsync would have nothing to write.
                nextActivity.WorkflowActivity.EstimatedDate = calcResult.EstimatedDate;
                // Cross-level dependency: if target was waiting for a deliverable from another level,
                // the completed activity IS that dependency, so StartedDate should be set now
                if (nextActivity.WorkflowActivity.StartedDate == null)
                {
                    // An existing StartedDate is left as it is, so an activity that has already
                    // begun keeps its original start.
                    nextActivity.WorkflowActivity.StartedDate = completedDate;
                    Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: Set StartedDate={StartedDate} for cross-level ActivityID={ActivityID}",
                        nextActivity.WorkflowActivity.StartedDate, nextActivity.WorkflowActivity.IDWorkflowActivity);
                }
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: Calling SaveChangesAsync to persist EstimatedDate={EstimatedDate} for ActivityID={ActivityID}",
                    nextActivity.WorkflowActivity.EstimatedDate, nextActivity.WorkflowActivity.IDWorkflowActivity);
                // One save writes both EstimatedDate and StartedDate; the finished activity itself
                // is not modified by this method, and nothing is saved when no next activity was
                // found.
                await db.SaveChangesAsync();
                Logger?.LogInformation("[DEBUG] RecalculateNextActivitySequentialAsync: SaveChangesAsync COMPLETED");
            }
        }
    }
}
