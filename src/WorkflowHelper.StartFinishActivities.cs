/*
 * Runs two background passes over workflows. StartActivities loads untracked workflows with no
 * current activity ID, ordered by ID, and starts each through StartWorkflow. FinishActivities
 * collects the distinct IDs of workflows that have an activity with a null TotalSequence, in
 * ascending order, and passes each to ContinueWorkflow. Both run up to ten items at once, each in
 * its own scope, and save after each item.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talrenia.Common.Models;
using Talrenia.Workflow.Data;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        public async Task StartActivities(CancellationToken cancellationToken)
        {
            // Get all workflows without a current activity
            var pendingWorkflows = await db.Workflow.AsNoTracking().Where(w => w.CurrentWorkflowActivityID == null).OrderBy(w => w.IDWorkflow).ToListAsync(cancellationToken);

            // Cap concurrency at reasonable value, let each request execute sync logic concurrently.
            await Parallel.ForEachAsync(pendingWorkflows, new ParallelOptions { MaxDegreeOfParallelism = 10, CancellationToken = cancellationToken }, async (workflow, cancellationToken) =>
            {
                // If CurrentWorkflow is null, the comparison is null == 0, which is false, so only
                // a present but empty activity list throws.
                if (workflow.CurrentWorkflow?.WorkflowActivity.Count == 0)
                    throw new NoActivityStepsInTheWorkflowException();

                // Each item uses its own scope, because an EF Core DbContext does not support
                // concurrent use. When an item throws, Parallel.ForEachAsync stops starting new
                // items and rethrows the exception to the caller.
                using var workflower = scopeFactory.Create();
                await workflower.helper.StartWorkflow(workflow, cancellationToken);

                await workflower.helper.db.SaveChangesAsync(cancellationToken);
            });
        }

        /// <summary>
        /// Only IDs are queried here, so ContinueWorkflow gets an ID rather than an entity.
        /// </summary>
        public async Task FinishActivities(CancellationToken cancellationToken)
        {
            // Get all workflow IDs that have an activity with null in TotalSequence
            var pendingWorkflowsToContinue = await db.Workflow
                .Where(w => db.WorkflowActivity
                    .Any(b =>
                    b.WorkflowID == w.IDWorkflow &&
                    b.TotalSequence == null))
                .Select(w => w.IDWorkflow).Distinct().OrderBy(a=>a).ToListAsync(cancellationToken);

            // Cap concurrency at reasonable value, let each request execute sync logic concurrently.
            await Parallel.ForEachAsync(pendingWorkflowsToContinue, new ParallelOptions { MaxDegreeOfParallelism = 10, CancellationToken = cancellationToken }, async (IDWorkflow, cancellationToken) =>
            {
                using var workflower = scopeFactory.Create();
                await workflower.helper.ContinueWorkflow(IDWorkflow, cancellationToken);

                await workflower.helper.db.SaveChangesAsync(cancellationToken);
            });
        }
    }
}
