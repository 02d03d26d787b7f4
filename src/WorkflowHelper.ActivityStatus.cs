/*
 * Changes a workflow's status only when AllowsActivityUpdates permits it, then saves through db.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Common;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey> {

      #region Workflow
      public async Task ChangeActivityStatusAsync(int IDWorkflow, string Status) {
          var model = await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstOrDefaultAsync();
            // FirstOrDefaultAsync yields null when no row matches, and that null is still passed
            // to AllowsActivityUpdates.
            if (AllowsActivityUpdates(model)) {
                model = await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstAsync();
                // Reactivation needs no prior status and clears CompletedDate, so a finished
                // workflow reopens.
                if (Status == "Active") {
                    model.WorkflowStatusSys = Status;
                    model.CompletedDate = null;
                } else if (Status == "Cancelled") {
                    // Terminal statuses apply only from Active. For example, a Completed workflow
                    // asked to become Cancelled keeps its status and date.
                    if (model.WorkflowStatusSys == "Active") {
                        model.WorkflowStatusSys = Status;
                        model.CompletedDate = DateTime.Now;
                    }
                } else if (Status == "Completed") {
                    if (model.WorkflowStatusSys == "Active") {
                        model.WorkflowStatusSys = Status;
                        model.CompletedDate = DateTime.Now;
                    }
                } else if (Status == "Expired") {
                    if (model.WorkflowStatusSys == "Active") {
                        model.WorkflowStatusSys = Status;
                        model.CompletedDate = DateTime.Now;
                    }
                }
                // An unrecognised Status string changes nothing, yet SaveChangesAsync still runs.
                await db.SaveChangesAsync();
              }
      }
     #endregion
}
