using Talrenia.Common.Models;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
    /// <summary>
    /// Determines the current activity of a workflow from its loaded activities and stores it on the workflow.
    /// </summary>
    /// <param name="workflow">The workflow whose current activity is updated.</param>
    /// <param name="cancellationToken">The token used to cancel activity loading.</param>
    protected async ValueTask BuildWorkflowActivitiesAsync(IWorkflow<TKey> workflow, CancellationToken cancellationToken)
        {
            using IServiceScope scope = serviceProvider.CreateScope();
            IWorkflowDbContext<TKey> dbContext = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<TKey>>();
            // Attaching the workflow as Modified to this scope's context makes the final
            // SaveChangesAsync write its row, including the current-activity fields set below.
            dbContext.Entry(workflow).State = EntityState.Modified;
            IWorkflowHelper<TKey> helper = serviceProvider.GetRequiredService<IWorkflowHelper<TKey>>();
            List<WorkflowActivityViewModel<TKey>> activities = await helper.LoadWorkflowActivities(workflow.IDWorkflow, true, cancellationToken);
            HashSet<int> blockedParentIds = ActivityRule!.GetBlockedParentIds(activities);
            // Candidates need a sequence, must not be listed as blocked parents, and must still be
            // in the default state; if none qualify, selection falls back below.
            IEnumerable<WorkflowActivityViewModel<TKey>> customActivities = activities!.Where(a => a.TotalSequence != null && !blockedParentIds.Contains(a.IDWorkflowActivity) && a.StateCode == StateCode.DefaultCode);
            // ActivityRule decides which candidate comes first, so its ordering defines which open
            // activity becomes current.
            WorkflowActivityViewModel<TKey>? selectedActivity = ActivityRule.OrderForSelection(customActivities).FirstOrDefault();
            if (selectedActivity == null)
                selectedActivity = activities.OrderByDescending(a => a.TotalSequence).FirstOrDefault();
            if (selectedActivity != null)
            {
                workflow.CurrentWorkflowActivityID = selectedActivity.IDWorkflowActivity;
                workflow.CurrentWorkflowActivityTemplateID = selectedActivity.WorkflowActivityTemplateID;
            }
            // Called without the cancellation token, so cancelling cannot interrupt the save once
            // loading has finished.
            await dbContext.SaveChangesAsync();
        }

    /// <summary>
    /// Loads the customized activities of a workflow and saves them back for that workflow.
    /// </summary>
    /// <param name="IDWorkflow">The workflow primary key whose activity rows should be loaded.</param>
    /// <param name="cancellationToken">The token used to cancel activity loading.</param>
        public async ValueTask RegenerateWorkflowActivities(int IDWorkflow, CancellationToken cancellationToken = default)
        {
            using IServiceScope scope = serviceProvider.CreateScope();
            IWorkflowDbContext<TKey> dbContext = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<TKey>>();
            IWorkflowHelper<TKey> helper = serviceProvider.GetRequiredService<IWorkflowHelper<TKey>>();
            // An unknown ID is ignored and nothing is saved.
            IWorkflow<TKey>? workflow = await dbContext.Workflow.FindAsync(IDWorkflow);
            if (workflow != null)
            {
                List<WorkflowActivityViewModel<TKey>> customActivities = await helper.LoadWorkflowActivities(IDWorkflow, true, cancellationToken);
                // SaveActivities writes the same activities that were just loaded, for this
                // workflow.
                await helper.SaveActivities(workflow, customActivities);
                await dbContext.SaveChangesAsync();
            }
        }
    }
}
