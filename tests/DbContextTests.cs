/*
 * Round-trips rows through WorkflowDbContext<int> directly, without the host. The first context
 * inserts a template with two steps, a workflow, and a parent and a child activity. It saves
 * between stages so that generated IDs exist for the foreign keys. A second, separate context
 * reads the rows back with Include, so the checks depend on stored data and navigation loading
 * rather than on tracked instances.
 */
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Talrenia.Workflow.Tests;

public class DbContextTests
{
    [Fact]
    public async Task Saves_template_and_workflow_and_reads_them_back_through_interface_sets()
    {
        int workflowId;
        var code = "CTX" + Guid.NewGuid().ToString("N")[..8];
        using (var db = TestDb.NewContext())
        {
            var template = db.WorkflowTemplate.New();
            template.Code = code;
            template.Description = "Context test";
            db.WorkflowTemplate.Add(template);
            var activityTemplate = db.WorkflowActivityTemplate.New();
            activityTemplate.Title = "Step";
            db.WorkflowActivityTemplate.Add(activityTemplate);
            // Saving here makes the template and activity-template IDs available to the steps
            // built in the loop.
            await db.SaveChangesAsync();
            // Both steps reuse the same activity template; only Sequence differs, taking the
            // values 1 and 2.
            for (var i = 1; i <= 2; i++)
            {
                var ta = db.WorkflowTemplateActivity.New();
                ta.WorkflowTemplateID = template.IDWorkflowTemplate;
                ta.WorkflowActivityTemplateID = activityTemplate.IDWorkflowActivityTemplate;
                ta.Sequence = i;
                db.WorkflowTemplateActivity.Add(ta);
            }
            var workflow = db.Workflow.New();
            workflow.WorkflowTemplateID = template.IDWorkflowTemplate;
            workflow.TableName = "Customer";
            workflow.RecordID = 7;
            db.Workflow.Add(workflow);
            await db.SaveChangesAsync();
            var parent = db.WorkflowActivity.New();
            parent.WorkflowID = workflow.IDWorkflow;
            parent.WorkflowActivityTemplateID = activityTemplate.IDWorkflowActivityTemplate;
            db.WorkflowActivity.Add(parent);
            // The parent is saved first so that its generated ID can be placed in the child's
            // ParentWorkflowActivityID.
            await db.SaveChangesAsync();
            var child = db.WorkflowActivity.New();
            child.WorkflowID = workflow.IDWorkflow;
            child.WorkflowActivityTemplateID = activityTemplate.IDWorkflowActivityTemplate;
            child.ParentWorkflowActivityID = parent.IDWorkflowActivity;
            db.WorkflowActivity.Add(child);
            await db.SaveChangesAsync();
            workflowId = workflow.IDWorkflow;
        }

        using (var db = TestDb.NewContext())
        {
            // Include asks the query to load the template navigation that the next assertion
            // reads.
            var workflow = await db.Workflow.Include(w => w.WorkflowTemplate).SingleAsync(w => w.IDWorkflow == workflowId);
            Assert.Equal(code, workflow.WorkflowTemplate.Code);
            var templateActivities = await db.WorkflowTemplateActivity
                .Where(t => t.WorkflowTemplateID == workflow.WorkflowTemplateID).OrderBy(t => t.Sequence).ToListAsync();
            Assert.Equal(new[] { 1, 2 }, templateActivities.Select(t => t.Sequence));
            var activities = await db.WorkflowActivity.Include(a => a.ParentWorkflowActivity)
                .Where(a => a.WorkflowID == workflowId).OrderBy(a => a.IDWorkflowActivity).ToListAsync();
            Assert.Equal(2, activities.Count);
            // The child's ParentWorkflowActivity navigation, loaded by Include, must point back at
            // the parent row.
            Assert.Equal(activities[0].IDWorkflowActivity, activities[1].ParentWorkflowActivity.IDWorkflowActivity);
        }
    }
}
