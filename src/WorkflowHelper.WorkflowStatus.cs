/*
 * Changes a workflow row's status using two reads and one save: the first read feeds the
 * activity-update check, the second loads the row to edit, and one save writes the result. Active
 * applies whatever the current status and clears the completion date, while closing statuses apply
 * only to an active row.
 */
#region

using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;

#endregion

namespace Talrenia.Workflow;

/// <summary>
/// Helper class for managing workflow status updates
/// </summary>
/// <typeparam name="TKey">The key type of the workflow model</typeparam>
public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Updates the status of a workflow
    /// </summary>
    /// <param name="IDWorkflow">The ID of the workflow to update</param>
    /// <param name="Status">The new status (Active, Cancelled, Completed, or Expired)</param>
    public async Task HWUpdateStatusFlow(int IDWorkflow, string Status)
    {
        // This read only decides whether updates are allowed, and a failed check returns before
        // anything is saved.
        var workflow = await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstOrDefaultAsync();

        if (!AllowsActivityUpdates(workflow))
            return;

        // FirstAsync throws if no row matches.
        var row = await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstAsync();

        //ACTIVE
        if (Status == "Active")
        {
            row.WorkflowStatusSys = Status;
            row.CompletedDate = null;
        }
        //CANCELLED
        else if (Status == "Cancelled")
        {
            // A closing status never replaces another one, so Cancelled to Completed leaves the
            // row unchanged.
            if (row.WorkflowStatusSys == "Active")
            {
                row.WorkflowStatusSys = Status;
                row.CompletedDate = DateTime.Now;
            }
        }
        //COMPLETED
        else if (Status == "Completed")
        {
            if (row.WorkflowStatusSys == "Active")
            {
                row.WorkflowStatusSys = Status;
                row.CompletedDate = DateTime.Now;
            }
        }
        //EXPIRED
        else if (Status == "Expired")
        {
            if (row.WorkflowStatusSys == "Active")
            {
                row.WorkflowStatusSys = Status;
                row.CompletedDate = DateTime.Now;
            }
        }

        // Also runs for unrecognised status strings, which change no fields.
        await db.SaveChangesAsync();
    }
}
