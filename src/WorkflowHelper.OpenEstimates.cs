/*
 * Recalculates estimated completion dates in bulk. Each method first loads a list of workflow IDs
 * through the shared db context. It then hands each ID to a helper taken from a fresh scope,
 * running up to ten at a time.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Updates the EstimatedExpectedCompletionDate field of all open workflows.
    /// </summary>
    /// <returns></returns>
    public async Task UpdateAllOpenWorkflowEstimatedCompletionDates(CancellationToken cancellationToken = default)
    {
        // AsNoTracking keeps the loaded rows out of the change tracker, since only their IDs are
        // used; the filter selects workflows whose CurrentWorkflowActivityID is null, in ascending
        // ID order.
        var workflowList = await db.Workflow
            .AsNoTracking()
            .Where(w => w.CurrentWorkflowActivityID == null)
            .OrderBy(w => w.IDWorkflow)
            .ToListAsync(cancellationToken);

        // The token stops items that have not yet started from being scheduled.
        await Parallel.ForEachAsync(workflowList, new ParallelOptions { MaxDegreeOfParallelism = 10, CancellationToken = cancellationToken }, async (workflow, cancellationToken) =>
        {
            // Each iteration works through its own disposable scope, because an EF Core DbContext
            // such as db cannot run operations concurrently.
            using var workflower = scopeFactory.Create();
            await workflower.helper.UpdateWorkflowEstimatedCompletionDate(workflow.IDWorkflow, false);

        });
    }

    /// <summary>
    /// Updates the EstimatedExpectedCompletionDate field of all open activities.
    /// </summary>
    /// <returns></returns>
    public async Task UpdateAllOpenActivityEstimatedCompletionDates(CancellationToken cancellationToken = default)
    {
        // Lists each workflow ID that has at least one uncompleted activity, ordered by ID.
        var activityIDList = await db.Workflow
            .Where(w => db.WorkflowActivity.Where(b => b.WorkflowID == w.IDWorkflow && b.CompletedDate == null).Any())
            .Select(w => w.IDWorkflow)
            .Distinct()
            .OrderBy(a => a)
            .ToListAsync(cancellationToken);

        // Despite its name, activityIDList holds workflow IDs.
        await Parallel.ForEachAsync(activityIDList, new ParallelOptions { MaxDegreeOfParallelism = 10, CancellationToken = cancellationToken }, async (IDWorkflow, cancellationToken) =>
        {
            using var workflower = scopeFactory.Create();
            await workflower.helper.UpdateEstimatedCompletionDatesForWorkflow(IDWorkflow);
        });
    }
}
