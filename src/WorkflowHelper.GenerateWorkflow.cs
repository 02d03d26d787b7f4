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
            List<WorkflowActivityViewModel<TKey>> activities1 = await this.LoadWorkflowActivities(workflow.IDWorkflow, true);
            WorkflowHelperInMemory<TKey> in_memory = new WorkflowHelperInMemory<TKey>();
            // The tree must be set before ActivitySetComplete is called in the loop.
            in_memory.SetDataTree(activities1.ToArray());
            List<WorkflowActivityViewModel<TKey>> activities2 = await this.LoadWorkflowActivities(oldWorkflow.IDWorkflow, true);
            foreach (var activity in activities1)
            {
                // If several old activities share a template step, the first wins; without a match
                // the new activity keeps its defaults.
                var oldActivit = activities2.Where(a => a.WorkflowActivityTemplateID == activity.WorkflowActivityTemplateID).FirstOrDefault();
                if (oldActivit is not null)
                {
                    activity.StatusNote = oldActivit.StatusNote;
                    activity.InternalStatusNote = oldActivit.InternalStatusNote;
                    activity.EstimatedDate = oldActivit.EstimatedDate;
                    activity.StartedDate = oldActivit.StartedDate;
                    activity.CompletedDate = oldActivit.CompletedDate;
                    activity.CompletedBy = oldActivit.CompletedBy;
                    activity.ContactID = oldActivit.ContactID;
                    activity.SkippedDate = oldActivit.SkippedDate;
                    in_memory.ActivitySetComplete(activities1.ToArray(), activity);
                }
            }
            await SaveActivities(workflow, activities1);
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
