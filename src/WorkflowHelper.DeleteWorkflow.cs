/*
 * Stages the removal of a workflow, its activities and their references on the context, and looks
 * up the activities of a record's workflow whose template ID is in a given list. Deletion never
 * calls SaveChanges, so the caller must save for anything to be deleted.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Common;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
{
    public async Task DeleteWorkflowByIDAsync(int idWorkFlow)
    {
        var workflow = await db.Workflow.FindAsync(idWorkFlow);
        if (workflow == null)
        {
            // An unknown ID throws before anything is staged for removal.
            throw new Exception("Workflow not found.");
        }
        var activities = await this.db.WorkflowActivity
            .Where(a => a.WorkflowID == workflow.IDWorkflow)
            .ToListAsync();

        // References are cleared while the loaded activities are still tracked and not yet marked
        // deleted.
        await this.ActivityReferences.ClearAsync(activities);
        this.db.WorkflowActivity.RemoveRange(activities);
        this.db.Workflow.Remove(workflow);
    }

    public async Task<List<IWorkflowActivity<TKey>>> FindWorkflowConfigAsync(int RecordID, string TableName, List<int> ActivityTemplateIDs)
    {
        // Both joins are inner, so activities without a matching template or workflow are dropped.
        // An empty ActivityTemplateIDs list matches nothing and returns an empty list.
        return await this.db.WorkflowActivity
        .Join(
            this.db.WorkflowActivityTemplate,
            act => act.WorkflowActivityTemplateID,
            actTemplate => actTemplate.IDWorkflowActivityTemplate,
            (act, actTemplate) => new { act, actTemplate })
        .Join(
            this.db.Workflow,
            combined => combined.act.WorkflowID,
            workflow => workflow.IDWorkflow,
            (combined, workflow) => new { combined.act, combined.actTemplate, workflow })
        .Where(row =>
            row.workflow.RecordID.Equals(RecordID) &&
            row.workflow.TableName == TableName &&
            ActivityTemplateIDs.Contains(row.actTemplate.IDWorkflowActivityTemplate))
        .Select(row => row.act)
        .ToListAsync();

    }
}
