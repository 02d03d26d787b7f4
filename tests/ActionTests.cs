/*
 * Tests for template activity actions, which run for a step's activity. The first test builds
 * every row by hand, calls ActivityActionHelper directly and checks the result through a separate
 * context. The second goes through the host's IWorkflowHelper, so completing one activity is what
 * triggers the action. Each test adds a random suffix to its titles and template code so that rows
 * left in the shared database by earlier runs are never matched.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrenia.Workflow.Actions.Generic;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Services;
using Xunit;

namespace Talrenia.Workflow.Tests;

public class ActionTests
{
    [Fact]
    public async Task Complete_activity_action_completes_its_target_and_unknown_action_types_are_skipped()
    {
        // A fresh host per test gives it its own service container, and the scope supplies the
        // scoped context and services used to seed and run.
        using var factory = new WebApplicationFactory<Program>();
        using var scope = factory.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<IWorkflowDbContext<int>>();
        // Eight hex characters from a new GUID; appended to the titles so that the action's
        // ActivityTitle option matches only this test's confirm activity.
        var suffix = Guid.NewGuid().ToString("N")[..8];

        var template = db.WorkflowTemplate.New();
        template.Code = "ACT" + suffix;
        db.WorkflowTemplate.Add(template);
        var send = db.WorkflowActivityTemplate.New();
        send.Title = "Send " + suffix;
        db.WorkflowActivityTemplate.Add(send);
        var confirm = db.WorkflowActivityTemplate.New();
        confirm.Title = "Confirm " + suffix;
        db.WorkflowActivityTemplate.Add(confirm);
        // Saving here assigns the template and activity-template IDs that the step and workflow
        // rows below need as foreign keys.
        await db.SaveChangesAsync();
        var sendStep = db.WorkflowTemplateActivity.New();
        sendStep.WorkflowTemplateID = template.IDWorkflowTemplate;
        sendStep.WorkflowActivityTemplateID = send.IDWorkflowActivityTemplate;
        sendStep.Sequence = 1;
        db.WorkflowTemplateActivity.Add(sendStep);
        var workflow = db.Workflow.New();
        workflow.WorkflowTemplateID = template.IDWorkflowTemplate;
        workflow.TableName = "Customer";
        workflow.RecordID = 11;
        db.Workflow.Add(workflow);
        await db.SaveChangesAsync();
        var sendActivity = db.WorkflowActivity.New();
        sendActivity.WorkflowID = workflow.IDWorkflow;
        sendActivity.WorkflowActivityTemplateID = send.IDWorkflowActivityTemplate;
        db.WorkflowActivity.Add(sendActivity);
        var confirmActivity = db.WorkflowActivity.New();
        confirmActivity.WorkflowID = workflow.IDWorkflow;
        confirmActivity.WorkflowActivityTemplateID = confirm.IDWorkflowActivityTemplate;
        db.WorkflowActivity.Add(confirmActivity);
        // This action's TypeFullName names no type, and its Sequence of 1 puts it before the real
        // action, so the test expects the run to go past it rather than stop.
        var unknown = db.WorkflowTemplateActivityAction.New();
        unknown.WorkflowTemplateActivityID = sendStep.IDWorkflowTemplateActivity;
        unknown.Sequence = 1;
        unknown.TypeFullName = "No.Such.Action";
        db.WorkflowTemplateActivityAction.Add(unknown);
        var complete = db.WorkflowTemplateActivityAction.New();
        complete.WorkflowTemplateActivityID = sendStep.IDWorkflowTemplateActivity;
        complete.Sequence = 2;
        // The open generic type's full name is stored, and OptionsJson names the target activity
        // by the confirm title, suffix included.
        complete.TypeFullName = typeof(CompleteActivityAction<>).FullName;
        complete.OptionsJson = "{\"ActivityTitle\":\"Confirm " + suffix + "\"}";
        db.WorkflowTemplateActivityAction.Add(complete);
        await db.SaveChangesAsync();

        var helper = new ActivityActionHelper<int>(sp, db, sp.GetRequiredService<ILogger<ActivityActionHelper<int>>>(), sp.GetRequiredService<IActivityActionHelperConfigurationService<int>>());
        // Runs the send step's actions for the send activity, with the template and workflow
        // passed alongside.
        await helper.RunActions(template, sendStep, workflow, sendActivity);

        // A new context reads from the database rather than from the entities tracked by db, so
        // the assertions see what was saved.
        using var check = TestDb.NewContext();
        var activities = await check.WorkflowActivity.Where(a => a.WorkflowID == workflow.IDWorkflow).ToListAsync();
        Assert.NotNull(activities.Single(a => a.IDWorkflowActivity == confirmActivity.IDWorkflowActivity).CompletedDate);
        // Only the targeted activity gets a completed date; the activity whose actions ran stays
        // open.
        Assert.Null(activities.Single(a => a.IDWorkflowActivity == sendActivity.IDWorkflowActivity).CompletedDate);
    }

    [Fact]
    public async Task Completing_an_activity_runs_its_complete_activity_action()
    {
        using var factory = new WebApplicationFactory<Program>();
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<int>>();
        var helper = scope.ServiceProvider.GetRequiredService<IWorkflowHelper<int>>();
        var suffix = Guid.NewGuid().ToString("N")[..8];
        // Seeds two top-level steps, Send with Sequence 1 and Confirm with Sequence 2.
        var templateId = await Seed.TemplateAsync(db, "Send " + suffix, "Confirm " + suffix);
        // The lowest Sequence picks the Send step as the one the action is attached to.
        var sendStep = db.WorkflowTemplateActivity.Where(a => a.WorkflowTemplateID == templateId).OrderBy(a => a.Sequence).First();
        var action = db.WorkflowTemplateActivityAction.New();
        action.WorkflowTemplateActivityID = sendStep.IDWorkflowTemplateActivity;
        action.Sequence = 1;
        action.TypeFullName = typeof(CompleteActivityAction<>).FullName;
        action.OptionsJson = "{\"ActivityTitle\":\"Confirm " + suffix + "\"}";
        db.WorkflowTemplateActivityAction.Add(action);
        await db.SaveChangesAsync();
        // The cast reaches the concrete CreateWorkflow overload that takes a template ID.
        var workflowId = await ((WorkflowHelper<int>)helper).CreateWorkflow("Customer", 12, templateId, "tester");

        // Completing Send by its activity-template ID runs the attached action, which completes
        // Confirm, so every activity of the workflow is expected to carry a completed date.
        await helper.CompleteActivity(workflowId, sendStep.WorkflowActivityTemplateID!.Value);

        using var check = TestDb.NewContext();
        Assert.All(check.WorkflowActivity.Where(a => a.WorkflowID == workflowId).ToList(), a => Assert.NotNull(a.CompletedDate));
    }
}
