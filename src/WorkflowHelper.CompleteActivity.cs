/*
 * Completes a single open activity of a workflow and then carries out everything that follows from
 * it. First a database query picks the matching open activity. The full activity tree is then
 * loaded into an in-memory helper that applies the completion rules. The changed activities are
 * saved, estimated dates are recalculated from the completed step onward, and the workflow is
 * marked Completed once every activity is done. Only after the final SaveChangesAsync do the
 * before, main and after activity actions run, followed by the notification of external systems.
 */
using Talrenia.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        public async Task CompleteActivity(int IDWorkflow, int IDWorkflowActivityTemplate, int? IDWorkflowActivity = null, DateTime? setDate = null)
        {
            Logger?.LogInformation("[DEBUG] CompleteActivity ENTER: IDWorkflow={IDWorkflow}, IDWorkflowActivityTemplate={IDWorkflowActivityTemplate}, setDate={setDate}, EstimationMode={EstimationMode}",
                IDWorkflow, IDWorkflowActivityTemplate, setDate, EstimationMode);

            // Selects the open instance of the given template with the lowest TotalSequence. When
            // IDWorkflowActivity is null its condition is simply true, so any open instance of
            // that template qualifies.
            var workflow = await db.Workflow.Join(db.WorkflowActivity, w => w.IDWorkflow, act => act.WorkflowID, (w, act) => new { w, act })
                .Join(db.WorkflowTemplate, h => h.w.WorkflowTemplateID, workflowTemplate => workflowTemplate.IDWorkflowTemplate, (h, workflowTemplate) => new { h.w, workflowTemplate, h.act })
                .Join(db.WorkflowActivityTemplate, h => h.act.WorkflowActivityTemplateID, actTemplate => actTemplate.IDWorkflowActivityTemplate, (h, actTemplate) => new { h.w, h.workflowTemplate, h.act, actTemplate })
                .Where(h => h.w.IDWorkflow == IDWorkflow
                    && h.actTemplate.IDWorkflowActivityTemplate == IDWorkflowActivityTemplate
                    && (IDWorkflowActivity != null ? h.act.IDWorkflowActivity == IDWorkflowActivity : true)
                    && h.act.CompletedDate == null)
                .OrderBy(h => h.act.TotalSequence)
                .Select(h => new
                {
                    Workflow = h.w,
                    WorkflowTemplate = h.workflowTemplate,
                    WorkflowActivity = h.act,
                })
                .FirstOrDefaultAsync();

            // Returns without any change when no open matching activity exists, so completing an
            // already completed activity does nothing.
            if (workflow is null || workflow.WorkflowActivity.CompletedDate is not null)
                return;
            // Workflows for which AllowsActivityUpdates returns false are left untouched.
            if (!AllowsActivityUpdates(workflow.Workflow)) return;
            var templateActivities = await db.WorkflowTemplateActivity.Where(a => a.WorkflowTemplateID == workflow.Workflow.WorkflowTemplateID).ToListAsync();
            // The in-memory helper gets this helper's ActivityRule and ParentCompletionRule, so
            // the completion it propagates follows the same rules.
            var workflowHelperInMemory = new WorkflowHelperInMemory<TKey>();
            workflowHelperInMemory.ActivityRule = this.ActivityRule;
            workflowHelperInMemory.ParentCompletionRule = this.ParentCompletionRule;
            var workflowActivityViewModels = await LoadWorkflowActivities(workflow.Workflow.IDWorkflow, true);
            workflowHelperInMemory.SetDataTree(workflowActivityViewModels.ToArray());
            // The loaded view model of the open activity the query found; First throws
            // InvalidOperationException when it is not among the loaded activities.
            var ActivityToComplete = workflowActivityViewModels
                .Where(a => a.WorkflowActivityTemplateID == IDWorkflowActivityTemplate
                    && a.IDWorkflowActivity == workflow.WorkflowActivity.IDWorkflowActivity
                )
                .First();
            // A null setDate or DateTime.MinValue is replaced by the local current time, so a
            // caller passing MinValue gets completion at now.
            if (setDate == null || setDate == DateTime.MinValue) setDate = DateTime.Now;
            // An activity that never started gets the completion time as its start as well, so
            // StartedDate never remains empty on a completed activity.
            if (ActivityToComplete.StartedDate is null) ActivityToComplete.StartedDate = setDate;
            ActivityToComplete.CompletedDate = setDate;

            if (setDate != null) ActivityToComplete.CompletedBy = db.UserName;
            workflowHelperInMemory.ActivitySetComplete(workflowActivityViewModels.ToArray(), ActivityToComplete);

            //Save all Activities to the Database
            var saveResult = await SaveActivities(workflow.Workflow, workflowActivityViewModels);

            // Recalculate remaining estimated dates after activity completion
            Logger?.LogInformation("[DEBUG] CompleteActivity: Calling RecalculateRemainingEstimatedDatesAsync with WorkflowID={WorkflowID}, TotalSequence={TotalSequence}, setDate={setDate}",
                workflow.Workflow.IDWorkflow, workflow.WorkflowActivity.TotalSequence, setDate);
            // The completed activity's TotalSequence and setDate serve as the starting point for
            // the new estimates.
            await RecalculateRemainingEstimatedDatesAsync(
                workflow.Workflow.IDWorkflow,
                workflow.WorkflowActivity.TotalSequence,
                setDate);
            
            //Check if all activities are completed so the workflow status is set to completed
            if (IsWorkflowCompleteVM(workflowActivityViewModels))
                await UpdateScenarioStatus(IDWorkflow, "Completed");
            
            // Commits the pending changes, including any status update, before the actions and
            // notifications below run.
            await db.SaveChangesAsync();
            
            //The actions of complete are executed
            await BeforeRunActivityActions(saveResult, templateActivities, workflow.WorkflowTemplate, workflow.Workflow);
            // The actions run in a fixed order of before, main and after, and each receives the
            // same saveResult and template activities.
            await RunActivityActions(saveResult, templateActivities, workflow.WorkflowTemplate, workflow.Workflow);
            await AfterRunActivityActions(saveResult, templateActivities, workflow.WorkflowTemplate, workflow.Workflow);
            
            //External Systems are Notified
            await NotifyExternalSystemsAsync(saveResult);
        }

    }
}
