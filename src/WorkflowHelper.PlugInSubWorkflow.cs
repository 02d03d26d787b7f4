/*
 * Inserts the activities of a plugin workflow template into an existing workflow after a given
 * activity, then recalculates the estimated dates of the activities that follow. The plugin path
 * loads the anchor activity and the template without change tracking and builds an in-memory tree
 * of the workflow's activities. WorkflowHelperInMemory splices the template's activities into that
 * tree, and they are saved. The saved rows are then passed to OnPluginInsertedAsync before a final
 * SaveChangesAsync, and date recalculation starts from the anchor activity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System.Linq.Expressions;
using System.Text.Json;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
    where TKey : struct, IEquatable<TKey>
{
    // ─────────────────────────────────────────────────────────────────────────────────────

    public async Task PlugInSubWorkflowAsync(
        int workflowActivityIDBeforePlugIn,
        string pluginTitle
    ){
        var workflowActivity = await db.WorkflowActivity
            .Include(x => x.Workflow)
            .AsNoTracking()
            .Include(x => x.WorkflowActivityTemplate).AsNoTracking()

            .Where(x => x.IDWorkflowActivity == workflowActivityIDBeforePlugIn)
            .FirstOrDefaultAsync();

        // A missing anchor activity is only logged and the method returns normally, so callers get
        // no exception.
        if (workflowActivity == null){
            Logger?.LogError("{Method}: Cannot Plug in template after WorkflowActivity {ActivityID} because activity was not found"
                , nameof(PlugInSubWorkflowAsync), workflowActivityIDBeforePlugIn
            );
            return;
        }
        var pluginWorkflowTemplate = await db.WorkflowTemplate
            .AsNoTracking()
            .Where(x =>
                x.PluginScenario &&
                x.Code == pluginTitle
            ).FirstOrDefaultAsync();
        // Only templates flagged PluginScenario match, so a template with the right Code but no
        // flag is treated as not found.
        if (pluginWorkflowTemplate == null){
            Logger?.LogError("{Method}: Cannot Plug in template {PluginTitle} after WorkflowActivity {ActivityID} because the plugin was not found or is invalid as a plug in"
                , nameof(PlugInSubWorkflowAsync), pluginTitle, workflowActivityIDBeforePlugIn
            );
            return;
        }

        // Unlike the two lookups above, a missing Workflow throws instead of logging and
        // returning.
        var workflow = workflowActivity.Workflow ?? throw new ArgumentNullException("Workflow");

        var scenarioActivities = await DumpTemplateActivities(pluginWorkflowTemplate.IDWorkflowTemplate);

        var helper = new WorkflowHelperInMemory<TKey>();
        var workflowActivities = await LoadWorkflowActivities(workflow.IDWorkflow, true);
        helper.SetDataTree(workflowActivities.ToArray());

        // check if no other activity...
        var activitiesFromPluginTemplate =
            workflowActivities.Where(x =>
                x.PluginWorkflowTemplateID == pluginWorkflowTemplate.IDWorkflowTemplate &&
                x.CompletedDate == null
            );
        // The same plugin may be applied again only once all of its earlier activities are
        // completed. A single uncompleted one blocks the insert.
        if (activitiesFromPluginTemplate.Any()){
            Logger?.LogError("{Method}: Cannot Plug in template {PluginTitle} after WorkflowActivity {ActivityID} because the plugin template is already applied to this workflow and contains currently uncompleted activities"
                , nameof(PlugInSubWorkflowAsync), pluginTitle, workflowActivityIDBeforePlugIn
            );
            return;
        }

        var insertResult = helper.InsertScenario<WorkflowActivityViewModel<TKey>>(pluginWorkflowTemplate, scenarioActivities, workflowActivity, helper.GetDataTree(), StatusNote: null);
        insertResult.NewActivities.ToList().ForEach(a => {
            // This tag is what lets the query after saving find the rows that came from this
            // plugin.
            a.Value.PluginWorkflowTemplateID = pluginWorkflowTemplate.IDWorkflowTemplate;
            // Every inserted activity starts as UNSTARTED, whatever the template data held.
            a.Value.ActivityStatus = "UNSTARTED";
        });
        // The new activities join the complete list, so SaveActivities receives the whole workflow
        // and not just the inserted part.
        workflowActivities.AddRange(insertResult.NewActivities.Select(a => a.Value));

        await SaveActivities(workflow, workflowActivities);

        // These rows are read with tracking, so changes OnPluginInsertedAsync makes to them are
        // written by the SaveChangesAsync that follows. The result also holds completed rows from
        // earlier applications of the same plugin.
        var plugActivities = await db.WorkflowActivity.Where(a =>
            a.WorkflowID == workflow.IDWorkflow &&
            a.PluginWorkflowTemplateID == pluginWorkflowTemplate.IDWorkflowTemplate
        ).ToListAsync();

        await OnPluginInsertedAsync(workflow, pluginWorkflowTemplate, workflowActivity, plugActivities);

        await db.SaveChangesAsync();

        // A completed anchor recalculates from its CompletedDate. Otherwise EstimatedDate is used,
        // and the current local time is used when that is null too.
        var startingDate = workflowActivity.EstimatedDate ?? DateTime.Now;
        if (workflowActivity.CompletedDate.HasValue)
            startingDate = workflowActivity.CompletedDate.Value;

        await RecalculateRemainingEstimatedDatesAsync(
            workflowActivity.IDWorkflowActivity,
            startingDateTimeForCalculation: startingDate
        );
    }

    // ─────────────────────────────────────────────────────────────────────────────────────

    public async Task RecalculateRemainingEstimatedDatesAsync(
        int recalculationStartWorkflowActivityID,
        DateTime? startingDateTimeForCalculation = null,
        bool includeStartingActivity = false
    ){
        var workflowActivity = await db.WorkflowActivity
            .FirstOrDefaultAsync(x => x.IDWorkflowActivity == recalculationStartWorkflowActivityID);

        // An unknown activity ID returns silently and recalculates nothing.
        if (workflowActivity == null) return;

        // The activity ID is turned into its workflow and TotalSequence position for the overload.
        // The includeStartingActivity flag is passed through unchanged.
        await RecalculateRemainingEstimatedDatesAsync(
            workflowActivity.WorkflowID,
            workflowActivity.TotalSequence,
            startingDateTimeForCalculation, 
            includeStartingActivity: includeStartingActivity
        );
    }
    // ─────────────────────────────────────────────────────────────────────────────────────

}
