/*
 * Reads one workflow's activities from the database in a single query and turns them into view
 * models. The query joins each activity to its activity template, its workflow and an optional
 * plugin workflow template, then filters, orders and materialises the rows as WorkflowData. A
 * second pass in memory copies fields from those rows into WorkflowActivityViewModel objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.Common.Models;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Extensions;
using Talrenia.Workflow.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
    where TKey : struct, System.IEquatable<TKey>
{
    /// <summary>
    /// If ShowPaused is false and the workflow is paused, the result is an empty list, because the
    /// pause flag belongs to the workflow and drops every row at once. An unknown WorkflowID also
    /// gives an empty list.
    /// </summary>
    public async Task<List<WorkflowActivityViewModel<TKey>>> GetWorkflowActivities(int WorkflowID, bool ShowPaused, CancellationToken cancellationToken)
    {
        // Both Join calls are inner joins, so an activity with no template or workflow row is left
        // out. GroupJoin with DefaultIfEmpty is a left join, so p is null when no plugin template
        // matches. ThenBy breaks ties: two activities at TotalSequence 3 with IDs 7 and 4 come
        // back as 4, then 7.
        var results = await db.WorkflowActivity
            .Join(db.WorkflowActivityTemplate,
                d => d.WorkflowActivityTemplateID,
                a => a.IDWorkflowActivityTemplate,
                (d, a) => new { d, a })
            .Join(db.Workflow,
                d => d.d.WorkflowID,
                s => s.IDWorkflow,
                (d, s) => new { d.d, d.a, s })
            .GroupJoin(db.WorkflowTemplate,
                h => h.d.PluginWorkflowTemplateID,
                p => p.IDWorkflowTemplate,
                (h, plugins) => new { h.d, h.a, h.s, plugins })
            .SelectMany(x => x.plugins.DefaultIfEmpty(),
                (x, p) => new { x.d, x.a, x.s, p })
            .Where(x => 
                x.d.WorkflowID == WorkflowID
                && (ShowPaused || !x.s.Paused))
            .OrderBy(x => x.d.TotalSequence)
            .ThenBy(x => x.d.IDWorkflowActivity)
            .Select(x => new WorkflowData(x.s, x.d, x.a)
            {
                PluginWorkflowTemplate = x.p
            })
            .ToListAsync(cancellationToken);

        // EntityID!.Value throws InvalidOperationException when an activity has no EntityID. The
        // plugin template UI and service fields come from the activity template, and only the name
        // comes from the joined plugin template.
        var processedResults = results
            .Select(x => new WorkflowActivityViewModel<TKey>
            {
                TotalSequence = x.Activity.TotalSequence,
                WorkflowID = x.Workflow.IDWorkflow,
                WorkflowName = x.Workflow.Name,
                WorkflowPaused = x.Workflow.Paused,
                WorkflowPausedBy = x.Workflow.PausedBy,
                WorkflowPausedDateTimeUTC = x.Workflow.PausedDateTimeUTC,
                WorkflowPausedReason = x.Workflow.PausedReason,
                WorkflowActivityID = x.Activity.IDWorkflowActivity,
                WorkflowActivityTemplateID = x.Activity.WorkflowActivityTemplateID,
                WorkflowActivityTemplateName = x.ActivityTemplate.Name,
                EntityID = x.Activity.EntityID!.Value,
                WorkflowActivityUI = x.Activity.WorkflowActivityUI,
                WorkflowActivityService = x.Activity.WorkflowActivityService,
                EntityURL = x.Activity.EntityURL,
                PluginWorkflowActivityUI = x.Activity.PluginWorkflowActivityUI,
                PluginWorkflowActivityService = x.Activity.PluginWorkflowActivityService,
                PluginWorkflowTemplateName = x.PluginWorkflowTemplate?.Name,
                PluginWorkflowTemplateUI = x.ActivityTemplate.PluginWorkflowTemplateUI,
                PluginWorkflowTemplateService = x.ActivityTemplate.PluginWorkflowTemplateService,
                ActionService = x.ActivityTemplate.ActionService,
                ActionUI = x.ActivityTemplate.ActionUI,
                IsSystemItem = x.ActivityTemplate.IsSystemItem,
                ActivityTemplateInParallel = x.ActivityTemplate.InParallel
            }).ToList();

        return processedResults;
    }
}
