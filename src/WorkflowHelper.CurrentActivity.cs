/*
 * Picks and stores a workflow's current activity, and separately re-saves a workflow's activities.
 * UpdateWorkflowCurrentActivity loads all activities through IWorkflowHelper and keeps those that
 * are active, not ended, not blocked and not parents blocked by their children. It takes the first
 * one in ActivityRule ordering, or else the one with the highest TotalSequence.
 * RecalculateWorkflowActivities finds the workflow, reloads its activities and passes them to
 * SaveActivities. Both methods create their own DI scope and database context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.Models;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
    where TKey : struct, IEquatable<TKey>
{
    #region Private Methods

    /// <summary>
    /// Sets the current workflow activity ID and template ID on the workflow entity based on all blocking rules.
    /// </summary>
    private async ValueTask UpdateWorkflowCurrentActivity(
        IWorkflow<TKey> workflow,
        CancellationToken cancellationToken = default)
    {
        using var scope = serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<TKey>>();
        // Setting the state to Modified attaches the workflow to this scope's context, so the IDs
        // assigned below are written at SaveChangesAsync. Every column is marked changed, so the
        // row is written even when no activity is selected.
        context.Entry(workflow).State = EntityState.Modified;

        var workflowHelper = serviceProvider.GetRequiredService<IWorkflowHelper<TKey>>();

        // Get all workflow activities with full structure
        var allActivities = await workflowHelper.LoadWorkflowActivities(workflow.IDWorkflow, true, cancellationToken);

        // Calculate which parents are blocked by child activities
        var blockedParentIds = ActivityRule.GetBlockedParentIds(allActivities);

        // Filter to only non-blocked activities
        var eligibleActivities = allActivities.Where(a =>
            a.IsActive &&
            !a.IsEnded &&
            // Exclude activities blocked by their own blocking rules
            !a.IsBlocked &&
            // Exclude parent activities blocked by their children
            !blockedParentIds.Contains(a.IDWorkflowActivity));

        // Use OrderForSelection for Latest/First rules
        // For Random rule, we just need any non-blocked one
        var selectedActivity = ActivityRule.OrderForSelection(eligibleActivities).FirstOrDefault();

        // Example: if every activity is ended or blocked, the filtered set is empty and the
        // activity with the largest TotalSequence becomes current. With no activities at all, both
        // steps give null and the workflow keeps its old IDs.
        if (selectedActivity == null)
        {
            // If no eligible activity, fall back to the highest sequence (regardless of block status)
            selectedActivity = allActivities.OrderByDescending(a => a.TotalSequence).FirstOrDefault();
        }

        // Set the current activity and its activity template on the workflow
        if (selectedActivity != null)
        {
            workflow.CurrentWorkflowActivityID = selectedActivity.IDWorkflowActivity;
            workflow.CurrentWorkflowActivityTemplateID = selectedActivity.WorkflowActivityTemplateID;
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Recalculates MinimumFinishDays and other calculated properties for all activities in a workflow
    /// </summary>
    private async ValueTask RecalculateWorkflowActivities(
        int IDWorkflow,
        CancellationToken cancellationToken = default)
    {
        using var scope = serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<TKey>>();
        var workflowHelper = serviceProvider.GetRequiredService<IWorkflowHelper<TKey>>();

        var workflow = await context.Workflow.FindAsync(IDWorkflow);

        // For an unknown ID, the method returns without loading or saving anything.
        if (workflow == null)
            return;

        // Reloading the activities and passing them to SaveActivities is the whole recalculation
        // here. The workflow passed in is the one tracked by this scope's context, which is saved
        // afterwards.
        var activities = await workflowHelper.LoadWorkflowActivities(IDWorkflow, true, cancellationToken);
        await workflowHelper.SaveActivities(workflow, activities);

        await context.SaveChangesAsync();
    }


    #endregion
}
