/*
 * Replaces the workflow attached to a record with a fresh one built from a template, while keeping
 * the progress of steps that exist in both. The code finds the current workflow first, then
 * creates and saves the new one and loads both activity lists. It copies each old activity's data
 * onto the new activity for the same template step, then saves and deletes the old workflow. A
 * transaction is opened here only when none is already active.
 */
using Talrenia.Common;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        #region GenerateWorkflow
        public async Task GenerateWorkflow(string TableName, TKey RecordID, int IDWorkflowTemplate, WorkflowActivityStatus workflowMode, string AddUser, List<int>? PrependPluginScenarioIDList = null)
        {
            // Stays null when a caller already owns a transaction, so commit and rollback are left
            // to that caller.
            IDbContextTransaction trans = null;
            if (db.Database.CurrentTransaction == null)
            {
                trans = db.Database.BeginTransaction();
            }
			try
			{
            // FirstAsync throws if the record has no workflow; the catch rolls back and rethrows.
            IWorkflow<TKey> oldWorkflow = await this.db.Workflow.Where(a => a.RecordID.Equals(RecordID) && a.TableName == TableName).FirstAsync();
			int newWorkFlowId = await StartWorkflow(IDWorkflowTemplate, TableName, RecordID, DateTime.Today, PrependPluginScenarioIDList);
			// Saves pending changes so the queries below can read the new workflow's rows.
			await db.SaveChangesAsync();

            IWorkflow<TKey> workflow = await this.db.Workflow.Where(a => a.IDWorkflow == newWorkFlowId).FirstAsync();
            List<WorkflowActivityViewModel<TKey>> newActivities = await this.LoadWorkflowActivities(workflow.IDWorkflow, true);
            WorkflowHelperInMemory<TKey> inMemoryHelper = new WorkflowHelperInMemory<TKey>();
            // The tree must be set before ActivitySetComplete is called in the loop.
            inMemoryHelper.SetDataTree(newActivities.ToArray());
            List<WorkflowActivityViewModel<TKey>> oldActivities = await this.LoadWorkflowActivities(oldWorkflow.IDWorkflow, true);
            foreach (var activity in newActivities)
            {
                // If several old activities share a template step, the first wins; without a match
                // the new activity keeps its defaults.
                var oldActivity = oldActivities.Where(a => a.WorkflowActivityTemplateID == activity.WorkflowActivityTemplateID).FirstOrDefault();
                if (oldActivity is not null)
                {
                    activity.StatusNote = oldActivity.StatusNote;
                    activity.InternalStatusNote = oldActivity.InternalStatusNote;
                    activity.EstimatedDate = oldActivity.EstimatedDate;
                    activity.StartedDate = oldActivity.StartedDate;
                    activity.CompletedDate = oldActivity.CompletedDate;
                    activity.CompletedBy = oldActivity.CompletedBy;
                    activity.ContactID = oldActivity.ContactID;
                    activity.SkippedDate = oldActivity.SkippedDate;
                    inMemoryHelper.ActivitySetComplete(newActivities.ToArray(), activity);
                }
            }
            await SaveActivities(workflow, newActivities);
            // Guards against deleting the workflow that was just created.
            if (oldWorkflow.IDWorkflow != newWorkFlowId)
            {
                await DeleteWorkflowByIDAsync(oldWorkflow.IDWorkflow);
            }
            await db.SaveChangesAsync();
            trans?.Commit();
			}
			catch (Exception)
			{
				trans?.Rollback();
				// A bare throw keeps the original stack trace.
				throw;
			}
			finally
			{
				trans?.Dispose();
			}

        }
        #endregion
    }
}
