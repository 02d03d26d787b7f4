/*
 * Replaces the workflow attached to a record with one newly started from a template, carrying
 * progress over from the old workflow. It loads the current workflow and starts a new one. Notes,
 * dates, completer and contact are copied onto each new activity that shares a template activity
 * ID with an old one. The activities are then saved and the old workflow is deleted if its ID
 * differs. All of this runs in one transaction, unless the caller already has one open.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
    where TKey : struct, IEquatable<TKey>
{
    public async Task UpdateWorkFlow(
        TKey RecordID,
        string? TableName,
        int IDWorkflowTemplate,
        string? AddUser,
        List<int> PrependPluginScenarioIDList)
    {
        // A transaction is opened only when none is active, so a caller's transaction is joined;
        // Commit and Rollback then touch only one opened here.
        IDbContextTransaction? tran = null;
        if (db.Database.CurrentTransaction == null)
            tran = db.Database.BeginTransaction();

        try
        {
            // FirstAsync throws when the record has no workflow, which sends control to the
            // rollback below.
            var workflow = await db.Workflow
                .FirstAsync(a => a.RecordID.Equals(RecordID) && a.TableName == TableName);

            int newWorkFlowId = await StartWorkflow(
                IDWorkflowTemplate, TableName!, RecordID, DateTime.Today, PrependPluginScenarioIDList);

            // Changes are saved before the new workflow is queried by its ID.
            await db.SaveChangesAsync();

            var newWorkflow = await db.Workflow
                .FirstAsync(a => a.IDWorkflow == newWorkFlowId);

            List<WorkflowActivityViewModel<TKey>> currentActivities =
                await this.LoadWorkflowActivities(newWorkflow.IDWorkflow, true);

            List<WorkflowActivityViewModel<TKey>> previousActivities =
                await this.LoadWorkflowActivities(workflow.IDWorkflow, true);

            WorkflowHelperInMemory<TKey> helperInMemory = new WorkflowHelperInMemory<TKey>();
            helperInMemory.SetDataTree(currentActivities.ToArray());

            foreach (var activity in currentActivities)
            {
                // An activity with no counterpart keeps the values the new workflow gave it.
                var prevActivity = previousActivities.FirstOrDefault(a =>
                    a.WorkflowActivityTemplateID == activity.WorkflowActivityTemplateID);

                if (prevActivity != null)
                {
                    activity.StatusNote = prevActivity.StatusNote;
                    activity.InternalStatusNote = prevActivity.InternalStatusNote;
                    activity.EstimatedDate = prevActivity.EstimatedDate;
                    activity.StartedDate = prevActivity.StartedDate;
                    activity.CompletedDate = prevActivity.CompletedDate;
                    activity.CompletedBy = prevActivity.CompletedBy;
                    activity.ContactID = prevActivity.ContactID;
                    activity.SkippedDate = prevActivity.SkippedDate;

                    helperInMemory.ActivitySetComplete(currentActivities.ToArray(), activity);
                }
            }

            await this.SaveActivities(newWorkflow, currentActivities);

            // This check keeps the workflow just saved from being deleted when StartWorkflow
            // returns the old ID.
            if (workflow.IDWorkflow != newWorkFlowId)
                await this.DeleteWorkflowByIDAsync(workflow.IDWorkflow);

            await db.SaveChangesAsync();

            tran?.Commit();

        }
        catch (Exception)
        {
            tran?.Rollback();
            // The exception is rethrown with `throw;`, which keeps its stack trace.
            throw;
        }
    }
}
