/*
 * Completes a workflow's activities through CompleteActivity, only when AllowsActivityUpdates
 * accepts the workflow. Both methods load its activities joined to their templates in
 * TotalSequence order. CompleteAllActivities completes each in turn, one call at a time, while
 * CompleteFirstActivity picks a single editable, unassigned one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey>
    : IWorkflowHelper<TKey>
    where TKey : struct, IEquatable<TKey>
{

    public async Task CompleteAllActivities(IWorkflow<TKey> Workflow)
    {
        if (!AllowsActivityUpdates(Workflow)) return;

        var query = from a in db.WorkflowActivity
                    join at in db.WorkflowActivityTemplate on a.WorkflowActivityTemplateID equals at.IDWorkflowActivityTemplate
                    where a.WorkflowID == Workflow.IDWorkflow
                    orderby a.TotalSequence
                    select new { a, at };

        // ToList reads every row before the loop, so the query is finished before any
        // CompleteActivity call runs.
        var activities = query.ToList();

        foreach (var activity in activities)
            await CompleteActivity(activity.a.WorkflowID, activity.at.IDWorkflowActivityTemplate);
    }

    public async Task CompleteFirstActivity(IWorkflow<TKey> Workflow)
    {
        if (!AllowsActivityUpdates(Workflow)) return;

        var query = from a in db.WorkflowActivity
                    join at in db.WorkflowActivityTemplate on a.WorkflowActivityTemplateID equals at.IDWorkflowActivityTemplate
                    where a.WorkflowID == Workflow.IDWorkflow
                    orderby a.TotalSequence
                    select new { a, at };

        var activities = await query.ToListAsync();

        // The filter runs in memory, and OrderBy is stable, so templates tied on ActivitySequence,
        // such as two at 1, keep their TotalSequence order.
        var firstActivity = activities
            .Where(a => a.at.ReadOnly == false && a.at.Executor == null)
            .OrderBy(a => a.at.Sequence)
            .FirstOrDefault();

        // With no match, nothing is completed and no error is raised.
        if (firstActivity != null)
            await CompleteActivity(
                Workflow.IDWorkflow,
                firstActivity.at.IDWorkflowActivityTemplate);
    }

}
