/*
 * Inserts the activities of a plug-in workflow template into a running workflow, directly after a
 * chosen activity. It loads that activity with its workflow and finds a template flagged as a
 * plug-in by its code. It logs an error and stops if either is missing, or if the workflow already
 * holds activities from that template. Otherwise the in-memory helper builds the new activities
 * against the workflow's current activity tree. These are saved and handed to the insertion hook,
 * and the remaining estimated dates are recalculated from the anchor activity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Common.Core.Exceptions;
using Talrenia.Common.EFCore.Extensions;
using Talrenia.Common.Models;
using Talrenia.EFCore.Extensions;
using Talrenia.Workflow.Exceptions;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        public async Task PlugInSubWorkflowAsync(
          int workflowActivityIDBeforePlugIn,
          string pluginTitle)
        {
            var workflowActivityToPlugInto = await this.db.WorkflowActivity.AsNoTracking()
                          .Include(x => x.Workflow)
                          .Include(x => x.WorkflowActivityTemplate)
                          .Where(x => x.IDWorkflowActivity == workflowActivityIDBeforePlugIn)
                          .FirstOrDefaultAsync();

            if (workflowActivityToPlugInto == null)
            {
                Logger?.LogError("{Method}: Cannot Plug in template after WorkflowActivity {ActivityID} because activity was not found", nameof(PlugInSubWorkflowAsync), workflowActivityIDBeforePlugIn);
                return;
            }

            // Only templates with PluginScenario set qualify, so a code that matches an ordinary
            // template is treated as not found.
            var pluginWorkflowTemplate = await this.db.WorkflowTemplate.AsNoTracking().
                Where(x => x.PluginScenario && x.Code == pluginTitle).FirstOrDefaultAsync();

            if (pluginWorkflowTemplate == null)
            {
                Logger?.LogError("{Method}: Cannot Plug in template {PluginTitle} after WorkflowActivity {ActivityID} because the plugin was not found or is invalid as a plug in",
                    nameof(PlugInSubWorkflowAsync),
                    pluginTitle,
                    workflowActivityIDBeforePlugIn);
                return;
            }

            // Fails hard when the anchor activity has no workflow, unlike the logged early returns
            // above.
            var workflow = workflowActivityToPlugInto.Workflow ?? throw new ArgumentNullException("Workflow"); ;

            var data = await this.GetScenarioActivitiesData(pluginWorkflowTemplate.IDWorkflowTemplate);

            var helperInMemory = new WorkflowHelperInMemory<TKey>();

            var currentActivities = await this.LoadWorkflowActivities(workflow.IDWorkflow, true);


            // The tree must be set before GetDataTree is passed to InsertScenario below, since the
            // insertion attaches to it.
            helperInMemory.SetDataTree(currentActivities.ToArray());

            // Any loaded activity already carrying this template's ID blocks a second insertion.
            var currentActivitiesOfPlugin = currentActivities.Where(x => x.PluginWorkflowTemplateID == pluginWorkflowTemplate.IDWorkflowTemplate);

            if (currentActivitiesOfPlugin.Any())
            {
                Logger?.LogError("{Method}: Cannot Plug in template {PluginTitle} after WorkflowActivity {ActivityID} because the plugin template is already applied to this workflow and contains currently uncompleted activities",
                    nameof(PlugInSubWorkflowAsync),
                    pluginTitle,
                    workflowActivityIDBeforePlugIn);
                return;
            }

            var insertResult = helperInMemory.InsertScenario(
                pluginWorkflowTemplate,
                data,
                workflowActivityToPlugInto,
                helperInMemory.GetDataTree(), null);

            // Every inserted activity starts as UNSTARTED, whatever the template data held.
            insertResult.NewActivities.ToList().ForEach(a => a.Value.ActivityStatus = "UNSTARTED");

            currentActivities.AddRange(insertResult.NewActivities
                .Select(a => a.Value));

            await this.SaveActivities(
                workflow,
                currentActivities);

            // Reads this template's activities for the workflow back from the database, so the
            // hook gets the stored rows rather than the in-memory copies.
            var activities = await this.db.WorkflowActivity.Where(a => a.WorkflowID == workflow.IDWorkflow &&
                                                                       a.PluginWorkflowTemplateID == pluginWorkflowTemplate.IDWorkflowTemplate)
                                                           .Cast<IWorkflowActivity<TKey>>()
                                                           .ToListAsync();

            await this.OnPluginInsertedAsync(workflow, 
                                       pluginWorkflowTemplate, 
                                       workflowActivityToPlugInto, 
                                       activities);

            // Commits whatever the hook changed on the context.
            await this.db.SaveChangesAsync();

            // Base date falls back from completed date to estimated date to now; e.g. no completed
            // date and an estimate of the 10th gives the 10th.
            var estimatedDate = (workflowActivityToPlugInto.EstimatedDate == null) ? System.DateTime.Now : (DateTime)workflowActivityToPlugInto.EstimatedDate;
            var completedDate = workflowActivityToPlugInto.CompletedDate != null ? workflowActivityToPlugInto.CompletedDate.Value: estimatedDate;


            // Dates after the anchor are recomputed from that base, covering the newly inserted
            // activities.
            await this.RecalculateRemainingEstimatedDatesAsync(workflowActivityToPlugInto.IDWorkflowActivity, completedDate);
        }
    }
}
