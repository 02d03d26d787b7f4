/*
 * Recomputes the estimated dates of a workflow's unfinished activities in one of two ways, chosen
 * by EstimationMode. In SequentialOnCompletion mode it finds the last completed activity and hands
 * it, with its completion date, to RecalculateNextActivitySequentialAsync. In any other mode it
 * loads the workflow's activities with their template rows, keeps only the unfinished ones after
 * the given sequence, and estimates each in TotalSequence order. Each estimate starts from the
 * BaseDate returned for the activity before it, and the results are then saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Common;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow
{
    /// <summary>
    /// FR: Classe de gestion des workflows pour créer, lancer et gérer les instances de workflows basées sur des templates
    /// EN: Workflow management class to create, launch, and manage workflow instances based on templates
    /// </summary>
    /// <typeparam name="TKey">
    /// FR: Type de clé primaire (int ou Guid) pour les entités workflow
    /// EN: Primary key type (int or Guid) for workflow entities
    /// </typeparam>
    public partial class WorkflowHelper<TKey>
        : IWorkflowHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Returns without doing anything unless both afterTotalSequenceNumber and
        /// startingDateTimeForCalculation are given; in SequentialOnCompletion mode the starting
        /// date only serves as that gate.
        /// </summary>
        public async Task RecalculateRemainingEstimatedDatesAsync(
            int workflowID,
            int? afterTotalSequenceNumber,
            DateTime? startingDateTimeForCalculation,
            bool includeStartingActivity = false)
        {
            Logger?.LogInformation(
                "[DEBUG] RecalculateRemainingEstimatedDatesAsync ENTER: workflowID={workflowID}, afterTotalSequenceNumber={afterTotalSequenceNumber}, " +
                "startingDateTime={startingDateTime}, EstimationMode={EstimationMode}",
                workflowID, afterTotalSequenceNumber, startingDateTimeForCalculation, EstimationMode);

            // Both values are required before either mode runs, so a caller that passes a null
            // recalculates nothing and gets no error.
            if (afterTotalSequenceNumber == null || startingDateTimeForCalculation == null)
            {
                Logger?.LogInformation(
                    "[DEBUG] RecalculateRemainingEstimatedDatesAsync: EARLY RETURN - afterTotalSequenceNumber={afterTotalSequenceNumber}, startingDateTimeForCalculation={startingDateTimeForCalculation}",
                    afterTotalSequenceNumber, startingDateTimeForCalculation);
                return;
            }

            if (EstimationMode == WorkflowEstimationMode.SequentialOnCompletion)
            {
                Logger?.LogInformation("[DEBUG] RecalculateRemainingEstimatedDatesAsync: SequentialOnCompletion mode - finding completed activity");
                // Picks the completed activity with the highest TotalSequence at or below the
                // given number; for example, with activities 1 to 3 where 1 and 2 are completed
                // and afterTotalSequenceNumber is 3, activity 2 is chosen.
                var completedActivity = await db.WorkflowActivity
                                                .Where(a => a.WorkflowID == workflowID
                                                               && a.TotalSequence <= afterTotalSequenceNumber
                                                               && a.CompletedDate != null)
                                                .OrderByDescending(a => a.TotalSequence)
                                                .FirstOrDefaultAsync();
                if (completedActivity!=null)
                {
                    Logger?.LogInformation(
                        "[DEBUG] RecalculateRemainingEstimatedDatesAsync: Found completedActivity ID={ID}, TotalSequence={TotalSequence}, CompletedDate={CompletedDate}",
                        completedActivity.IDWorkflowActivity, completedActivity.TotalSequence, completedActivity.CompletedDate);
                    // The null-forgiving on CompletedDate is backed by the query's CompletedDate
                    // != null filter, and that completion date, not
                    // startingDateTimeForCalculation, anchors the sequential chain.
                    await RecalculateNextActivitySequentialAsync(completedActivity.IDWorkflowActivity, completedActivity.CompletedDate!.Value);
                }
                else
                {
                    // With no completed activity at or before the given sequence, only this
                    // warning is written and no dates change.
                    Logger?.LogWarning(
                        "[DEBUG] RecalculateRemainingEstimatedDatesAsync: NO completedActivity found for workflowID={workflowID}, afterTotalSequenceNumber={afterTotalSequenceNumber}",
                        workflowID, afterTotalSequenceNumber);
                }
            }
            else
            {
                // The workflow entity is loaded because CalculateEstimatedDate takes it; if it
                // does not exist, nothing is recalculated or saved.
                var workflow = await db.Workflow.FirstOrDefaultAsync(w => w.IDWorkflow == workflowID);
                if (workflow != null)
                {
                    // Inner joins pair each activity with its activity template and with the
                    // template-activity row from the template it belongs to, so an activity with
                    // no matching row in every joined table is left out and keeps its old
                    // estimate.
                    var remainingActivities = await (from wf in db.Workflow
                                                     join WorkflowActivity in db.WorkflowActivity
                                                         on wf.IDWorkflow equals WorkflowActivity.WorkflowID
                                                     join WorkflowActivityTemplate in db.WorkflowActivityTemplate
                                                         on WorkflowActivity.WorkflowActivityTemplateID equals WorkflowActivityTemplate.IDWorkflowActivityTemplate
                                                     join WorkflowTemplateActivity in db.WorkflowTemplateActivity
                                                         on new
                                                         {
                                                             // The activity's plugin template ID, when set,
                                                             // overrides the workflow's own template; both key
                                                             // sides are cast to int? with the same property
                                                             // names because C# join keys must be anonymous types
                                                             // of the same shape.
                                                             WorkflowActivityTemplateID = (int?)WorkflowActivity.WorkflowActivityTemplateID,
                                                             WorkflowTemplateID = (int?)(WorkflowActivity.PluginWorkflowTemplateID ?? wf.WorkflowTemplateID)
                                                         }
                                                         equals new
                                                         {
                                                             WorkflowTemplateActivity.WorkflowActivityTemplateID,
                                                             WorkflowTemplateID = (int?)WorkflowTemplateActivity.WorkflowTemplateID
                                                         }
                                                     join WorkflowTemplate in db.WorkflowTemplate
                                                         on WorkflowTemplateActivity.WorkflowTemplateID equals WorkflowTemplate.IDWorkflowTemplate
                                                     where wf.IDWorkflow == workflowID
                                                     orderby WorkflowTemplateActivity.ParentWorkflowActivityTemplateID, WorkflowTemplateActivity.Sequence
                                                     select new {WorkflowTemplateActivity, WorkflowActivity, WorkflowActivityTemplate})
                                                    .ToListAsync();

                    // An empty join result skips the loop and the save entirely.
                    if (remainingActivities.Count > 0)
                    {
                        // Completed activities, and those before the given sequence (or at it unless
                        // includeStartingActivity), are dropped in memory after the full list has
                        // loaded, so only the open activities that follow receive new estimates.
                        remainingActivities = remainingActivities
                            .Where(a => a.WorkflowActivity.CompletedDate == null
                                && (a.WorkflowActivity.TotalSequence > afterTotalSequenceNumber
                                    || (includeStartingActivity && a.WorkflowActivity.TotalSequence == afterTotalSequenceNumber))).ToList();
                        // The first open activity is estimated from the caller's starting date.
                        var baseDate = startingDateTimeForCalculation.Value;
                        // Order matters because each estimate feeds the next; this TotalSequence
                        // ordering replaces the parent-and-sequence order from the query.
                        foreach (var activity in remainingActivities.OrderBy(a => a.WorkflowActivity.TotalSequence))
                        {
                            var result = await CalculateEstimatedDate(baseDate, workflow, activity.WorkflowActivityTemplate, activity.WorkflowTemplateActivity, activity.WorkflowActivity);
                            // The assignment relies on db tracking the entities from the query, so
                            // that the SaveChangesAsync below writes the new dates.
                            activity.WorkflowActivity.EstimatedDate = result.EstimatedDate;
                            // The returned BaseDate, not necessarily the estimated date, becomes
                            // the starting point for the next activity.
                            baseDate = result.BaseDate;
                        }

                        // Save changes to database
                        await db.SaveChangesAsync();
                    }
                }
            }
        }
    }
}
