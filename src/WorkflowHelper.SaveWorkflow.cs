/*
 * Saves a workflow's submitted activity list and then drives the follow-up work. It validates the
 * input, optionally shifts UTC dates on the activity view models to local time, and loads the
 * workflow and its template. It copies model fields onto the workflow, saves the activities, and
 * marks the scenario "Completed" when the completion check passes, then commits once. Estimated
 * dates are recalculated according to the configured modes. Last, the before, run and after action
 * hooks and the external notification run in that order, all sharing the result returned by
 * SaveActivities.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.Common;
using Talrenia.Workflow.ViewModels;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Common.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey: struct, IEquatable<TKey>
    {

        /// <summary>
        /// Saves the workflow.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">
        /// Either ActivityInstanceLinkData or ActivityInstanceLink must be provided
        /// or
        /// ActivityInstanceLinkData
        /// </exception>
        /// <exception cref="System.Exception">
        /// Workflow not found
        /// or
        /// Workflow Template not found
        /// </exception>
        public virtual async Task SaveWorkflow(WorkFlowViewModel<TKey> model)
        {

            // A null model is rejected before any input is read.
            System.ArgumentNullException.ThrowIfNull(model, nameof(model));

            // The typed list wins when both are supplied; the JSON text is only deserialized when
            // ActivityInstanceLink is null.
            if (model.ActivityInstanceLinkData == null && model.ActivityInstanceLink == null)
            {

                throw new ArgumentNullException("Either ActivityInstanceLinkData or ActivityInstanceLink must be provided");

            }

            // Process ActivityInstanceLink list to normalize DateTime to Local time if needed
            var activitiesInput 
                = model.ActivityInstanceLink 
                    ?? JsonSerializer.Deserialize<List<WorkflowActivityViewModel<TKey>>>(model.ActivityInstanceLinkData);

            // Deserializing the JSON literal null yields a null list, which is rejected here
            // instead of failing later.
            if (activitiesInput == null)
            {
                throw new ArgumentNullException("ActivityInstanceLinkData");

            }

            // Only values whose Kind is Utc are converted; Local and Unspecified values are left
            // as they are. For example, 10:00 Utc on a host at UTC+2 becomes 12:00 Local.
            if (this.ConvertDatesToLocalTime)
            {
                // Using reflection to find all DateTime properties in WorkflowActivityViewModel
                var dateTimeProperties = typeof(WorkflowActivityViewModel<TKey>)
                    .GetProperties()
                    .Where(a => a.PropertyType == typeof(DateTime) || a.PropertyType == typeof(DateTime?));

                foreach (var prop in dateTimeProperties)
                {

                    foreach (var activity in activitiesInput)
                    {

                        // Casting the boxed value to DateTime? works for both DateTime and
                        // DateTime? properties, and a null DateTime? gives an empty value that is
                        // skipped.
                        var val = (DateTime?)prop.GetValue(activity);

                        if (val.HasValue)
                        {

                            if (val.Value.Kind == DateTimeKind.Utc)
                            {
                                prop.SetValue(activity, val.Value.ToLocalTime());
                            }
                        }
                    }
                }
            }

            if (activitiesInput != null)
            {
                // The workflow is looked up by key, and an unknown IDWorkflow throws.
                var workflow = await this.db.Workflow.FindAsync(model.IDWorkflow);

                if (workflow == null)
                {
                    throw new Exception("Workflow not found");
                }

                // When updates are not allowed, the method returns without saving anything and
                // without an error.
                if (this.AllowsActivityUpdates(workflow))
                {
                    var workflowTemplate = await this.db.WorkflowTemplate.FindAsync(workflow.WorkflowTemplateID);

                    if (workflowTemplate == null)
                    {
                        throw new Exception("Workflow Template not found");
                    }

                    // Template activities are loaded once here and handed to every action hook
                    // below.
                    var workflowTemplateActivities =
                        await db.WorkflowTemplateActivity.Where(a => a.WorkflowTemplateID == workflow.WorkflowTemplateID).ToListAsync();

                    Reflection.ReflectionCopy(model, workflow, nameof(IWorkflow<TKey>.AddDate), nameof(IWorkflow<TKey>.AddUser), nameof(IWorkflow<TKey>.ChangeUser), nameof(IWorkflow<TKey>.ChangeDate));

                    // The returned info carries the current activity and the activities completed
                    // by this save, and it drives date recalculation and the hooks.
                    var extraInfo = await this.SaveActivities(workflow, activitiesInput);

                    // Activities are queried by workflow id after SaveActivities, so the
                    // completion check sees the list after this save's changes.
                    var currentWorkFlowActivities
                        = await db.WorkflowActivity.Where(a => (a.WorkflowID == workflow.IDWorkflow)).ToListAsync();

                    //call to complete WF if necesary
                    var isWorkflowComplete = await IsWorkflowComplete(currentWorkFlowActivities);

                    if (isWorkflowComplete)
                    {
                        await this.UpdateScenarioStatus(workflow.IDWorkflow, "Completed");

                    }

                    // One SaveChangesAsync commits the copied workflow fields, the activity
                    // changes and any status update together, before the dates are recalculated.
                    await this.db.SaveChangesAsync();

                    if (extraInfo.CurrentWorkflowActivity != null)
                    {

                        bool shouldRecalculate = true;
                        // In OnCompletionOrMissing mode, recalculation runs only if this save
                        // completed something or the current activity has no estimated date; in
                        // every other mode it always runs.
                        if (this.RecalculationMode == EstimatedDateRecalculationMode.OnCompletionOrMissing)
                        {
                            shouldRecalculate =
                                extraInfo.CompletedActivities.Count > 0 || extraInfo.CurrentWorkflowActivity.EstimatedDate == null;
                        }

                        if (shouldRecalculate)
                        {

                            //Special case: first activity just completed. Or any other that just completed but has no estimated date: recalculate all stating from the first activity
                            if (activitiesInput.Count>0 && extraInfo.CurrentWorkflowActivity.IDWorkflowActivity.Equals(activitiesInput.OrderBy(a => a.TotalSequence).First().IDWorkflowActivity))
                            {
                                // When the current activity is the input with the lowest
                                // TotalSequence, dates are recalculated from the workflow's
                                // StartDate. For example, with inputs at sequences 1, 2 and 3, a
                                // current activity matching sequence 1 uses StartDate.
                                await this.RecalculateRemainingEstimatedDatesAsync(extraInfo.CurrentWorkflowActivity.IDWorkflowActivity, workflow.StartDate, true);
                            }
                            else
                            {
                                // Options for base date in SequentialOnCompletion (existing debug logic)
                                DateTime? startDate = null;

                                // With CompletedDateOnly, SequentialOnCompletion and at least one
                                // completion, the base is the CompletedDate of the completed
                                // activity with the highest TotalSequence. For example, if
                                // activities at sequences 2 and 5 completed, the date of sequence
                                // 5 is used.
                                if (this.EstimatedDateBase == EstimatedDateBaseMode.CompletedDateOnly 
                                    && this.EstimationMode == WorkflowEstimationMode.SequentialOnCompletion 
                                    && extraInfo.CompletedActivities.Count > 0)
                                {

                                    // More robust way to get the maximum sequence completed activity
                                    var lastCompleted = extraInfo.CompletedActivities.OrderByDescending(a => a.TotalSequence).First();
                                    startDate = lastCompleted.CompletedDate;

                                    // The log entry is written only when a logger is set.
                                    if (this.Logger != null)
                                    {
                                        this.Logger.LogInformation("[DEBUG] WorkflowSave: Using CompletedActivity base date={date} from ActivityID={ActivityID}", startDate, lastCompleted.IDWorkflowActivity);
                                    }
                                }
                                else
                                {

                                    // Standard way (Propose dates are vs StartDate)
                                    startDate = this.GetStartingDateForEstimatedDatesFromActivity(extraInfo.CurrentWorkflowActivity);

                                }

                                // With no base date there is nothing to count from, so
                                // recalculation is skipped.
                                if (startDate.HasValue)
                                {

                                    await this.RecalculateRemainingEstimatedDatesAsync(extraInfo.CurrentWorkflowActivity.IDWorkflowActivity, startDate, true);

                                }

                            }

                        }

                    }

                    //if there is info... we will run some code based on activity updates

                    //execute after processing

                    await this.BeforeRunActivityActions(extraInfo, workflowTemplateActivities, workflowTemplate, workflow);


                    // Runs after BeforeRunActivityActions with the same arguments, so any state
                    // the first hook prepares on the shared info is visible here.
                    await this.RunActivityActions(extraInfo, workflowTemplateActivities, workflowTemplate, workflow);

                    

                    // The after hook runs once the actions are done, and then external systems are
                    // notified last with CancellationToken.None, so the caller cannot cancel the
                    // notification.
                    await this.AfterRunActivityActions(extraInfo, workflowTemplateActivities, workflowTemplate, workflow);

                    //notify external systems after all processing is done
                    await this.NotifyExternalSystemsAsync(extraInfo, CancellationToken.None);
                }
            }
        }
    }
}
