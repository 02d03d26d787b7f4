/*
 * Calls each route under /api/v1/workflow/ with an HttpClient against the example host.
 * NewWorkflowAsync creates a fresh two-step workflow through the host's WorkflowHelper. Each test
 * checks the response status and JSON shape, and Stored reads the workflow and its activities
 * through a separate test context to confirm what the call changed. xUnit builds a new class
 * instance per test, so each test gets its own factory and host, which are disposed with the
 * instance.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Workflow.Data;
using Xunit;

namespace Talrenia.Workflow.Tests;

/// <summary>Every endpoint of the base controller through the example host's WorkflowController.</summary>
public class EndpointTests : IDisposable
{
    private readonly WebApplicationFactory<Program> factory = new();
    private readonly HttpClient client;
    private const string Api = "/api/v1/workflow/";

    public EndpointTests() => client = factory.CreateClient();

    /// <summary>
    /// Disposing the factory shuts down the test host behind the client.
    /// </summary>
    public void Dispose() => factory.Dispose();

    /// <summary>A workflow on a fresh record from a two-step template; returns its ID and its activity IDs.</summary>
    private async Task<(int workflowId, int recordId, int[] activityIds)> NewWorkflowAsync()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<int>>();
        var helper = (WorkflowHelper<int>)scope.ServiceProvider.GetRequiredService<IWorkflowHelper<int>>();
        // A random record ID keeps the lookup by record from finding workflows left in the shared
        // database by earlier runs.
        var recordId = Random.Shared.Next(1, int.MaxValue);
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        var workflowId = await helper.CreateWorkflow("Customer", recordId, templateId, "tester");
        // Activity IDs are ordered by TotalSequence, so ids[0] is the Call activity and ids[1] is
        // the Visit activity.
        var ids = await db.WorkflowActivity.Where(a => a.WorkflowID == workflowId).OrderBy(a => a.TotalSequence).Select(a => a.IDWorkflowActivity).ToArrayAsync();
        return (workflowId, recordId, ids);
    }

    /// <summary>
    /// Fails the test with the status code and raw body when the call did not succeed, and
    /// otherwise parses the body as JSON.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Reads through a new context, so the snapshot reflects the rows the host stored, not anything
    /// tracked in memory.
    /// </summary>
    private static DbSnapshot Stored(int workflowId)
    {
        using var db = TestDb.NewContext();
        return new DbSnapshot(db.Workflow.Single(a => a.IDWorkflow == workflowId),
            db.WorkflowActivity.Where(a => a.WorkflowID == workflowId).OrderBy(a => a.TotalSequence).ToList());
    }

    private record DbSnapshot(Talrenia.Workflow.Models.IWorkflow<int> Workflow, List<Talrenia.Workflow.Models.IWorkflowActivity<int>> Activities);

    [Fact]
    public async Task Get_workflow_by_record_and_404_for_a_record_without_one()
    {
        var (workflowId, recordId, _) = await NewWorkflowAsync();
        var body = await Json(await client.GetAsync(Api + "Customer/" + recordId));
        Assert.Equal(workflowId, body.GetProperty("workflowId").GetInt32());
        // Nothing is a table name no workflow uses, so the lookup must give 404 with the problem
        // title Workflow Not Found.
        var missing = await client.GetAsync(Api + "Nothing/1");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("Workflow Not Found", (await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("title").GetString());
    }

    [Fact]
    public async Task Pause_then_pause_again_is_409_and_unknown_workflow_is_404()
    {
        var (workflowId, _, _) = await NewWorkflowAsync();
        await Json(await client.PostAsync(Api + workflowId + "/pause", null));
        Assert.True(Stored(workflowId).Workflow.Paused);
        // A second pause on a workflow that is already paused is expected to give 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync(Api + workflowId + "/pause", null)).StatusCode);
        // An ID that no workflow is expected to have gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync(Api + "999999999/pause", null)).StatusCode);
    }

    [Fact]
    public async Task Resume_shifts_open_due_dates_and_a_running_workflow_is_409()
    {
        var (workflowId, _, ids) = await NewWorkflowAsync();
        // Resuming before any pause is rejected with 409, because the workflow is still running.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync(Api + workflowId + "/resume", null)).StatusCode);
        await Json(await client.PostAsync(Api + workflowId + "/pause", null));
        var before = Stored(workflowId).Activities.Select(a => a.EstimatedDate).ToList();
        using (var db = TestDb.NewContext())
        {
            // Backdating PausedDate by two days makes the resume shift each due date by about two
            // days, so every new date lies more than one day after the old one.
            db.Workflow.Single(a => a.IDWorkflow == workflowId).PausedDate = DateTime.Now.AddDays(-2);
            db.SaveChanges();
        }
        var body = await Json(await client.PostAsync(Api + workflowId + "/resume", null));
        // newDueDates is a JSON object keyed by activity ID, with one entry per activity.
        Assert.Equal(ids.Length, body.GetProperty("newDueDates").EnumerateObject().Count());
        var stored = Stored(workflowId);
        Assert.False(stored.Workflow.Paused);
        Assert.Equal("Active", stored.Workflow.WorkflowStatusSys);
        // Old and new dates are paired by position, since both lists are ordered by TotalSequence.
        Assert.All(stored.Activities, a => Assert.True(a.EstimatedDate > before[stored.Activities.IndexOf(a)]!.Value.AddDays(1)));
        // The date returned for each activity must match the stored date to within one second.
        foreach (var activity in stored.Activities)
            Assert.Equal(body.GetProperty("newDueDates").GetProperty(activity.IDWorkflowActivity.ToString()).GetDateTime(), activity.EstimatedDate!.Value, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Cancel()
    {
        var (workflowId, _, _) = await NewWorkflowAsync();
        // The first cancel gives 204 and sets the status to Cancelled; the second cancel gives
        // 409.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync(Api + workflowId + "/cancel", null)).StatusCode);
        Assert.Equal("Cancelled", Stored(workflowId).Workflow.WorkflowStatusSys);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync(Api + workflowId + "/cancel", null)).StatusCode);
    }

    [Fact]
    public async Task Replace_with_another_template_and_an_invalid_body_is_400()
    {
        var (workflowId, recordId, _) = await NewWorkflowAsync();
        int otherTemplate;
        using (var scope = factory.Services.CreateScope())
            otherTemplate = await Seed.TemplateAsync(scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<int>>(), "Quote", "Order", "Invoice");
        // A TemplateId of 0 is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(Api + workflowId + "/replace", new { TemplateId = 0 })).StatusCode);
        var body = await Json(await client.PostAsJsonAsync(Api + workflowId + "/replace", new { TemplateId = otherTemplate }));
        var newId = body.GetProperty("newWorkflowId").GetInt32();
        Assert.NotEqual(workflowId, newId);
        // The new workflow carries the three steps of the other template.
        Assert.Equal(3, body.GetProperty("activities").GetArrayLength());
        using var db = TestDb.NewContext();
        // The replaced workflow's row is expected to be removed from the table.
        Assert.False(db.Workflow.Any(a => a.IDWorkflow == workflowId));
        Assert.Equal(otherTemplate, db.Workflow.Single(a => a.IDWorkflow == newId).WorkflowTemplateID);
    }

    [Fact]
    public async Task Get_activities_as_a_tree()
    {
        var (workflowId, _, ids) = await NewWorkflowAsync();
        var tree = await Json(await client.GetAsync(Api + workflowId + "/activities"));
        // The template is flat, so the tree keeps TotalSequence order and every node sits at level
        // 0.
        Assert.Equal(ids, tree.EnumerateArray().Select(a => a.GetProperty("activityId").GetInt32()).ToArray());
        Assert.All(tree.EnumerateArray(), a => Assert.Equal(0, a.GetProperty("level").GetInt32()));
    }

    [Fact]
    public async Task Save_activities()
    {
        var (workflowId, _, ids) = await NewWorkflowAsync();
        // Only the second activity is sent, so updatedCount is 1, and that activity's note and
        // contact are the values checked.
        var body = await Json(await client.PutAsJsonAsync(Api + workflowId + "/activities",
            new { Activities = new[] { new { ActivityId = ids[1], StatusNote = "booked", ContactId = 7 } } }));
        Assert.Equal(1, body.GetProperty("updatedCount").GetInt32());
        var stored = Stored(workflowId).Activities[1];
        Assert.Equal("booked", stored.StatusNote);
        Assert.Equal(7, stored.ContactID);
    }

    [Fact]
    public async Task Complete_activity_then_the_last_completes_the_workflow()
    {
        var (workflowId, _, ids) = await NewWorkflowAsync();
        // Completing the first activity leaves the workflow open, and nextActivity points at the
        // second activity.
        var first = await Json(await client.PostAsJsonAsync(Api + workflowId + "/activities/" + ids[0] + "/complete", new { }));
        Assert.False(first.GetProperty("isWorkflowComplete").GetBoolean());
        Assert.Equal(ids[1], first.GetProperty("nextActivity").GetProperty("activityId").GetInt32());
        // Completing an activity that is already complete gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync(Api + workflowId + "/activities/" + ids[0] + "/complete", new { })).StatusCode);
        // Completing the last open activity marks the workflow complete.
        var last = await Json(await client.PostAsJsonAsync(Api + workflowId + "/activities/" + ids[1] + "/complete", new { }));
        Assert.True(last.GetProperty("isWorkflowComplete").GetBoolean());
        Assert.All(Stored(workflowId).Activities, a => Assert.NotNull(a.CompletedDate));
    }

    [Fact]
    public async Task Update_contact()
    {
        var (workflowId, _, ids) = await NewWorkflowAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsJsonAsync(Api + workflowId + "/activities/" + ids[0] + "/contact", new { ContactId = 42 })).StatusCode);
        Assert.Equal(42, Stored(workflowId).Activities[0].ContactID);
    }

    [Fact]
    public async Task Snooze()
    {
        var (workflowId, _, ids) = await NewWorkflowAsync();
        // A three-day snooze; the reason is echoed in the response and stored as
        // InternalStatusNote.
        var body = await Json(await client.PostAsJsonAsync(Api + workflowId + "/activities/" + ids[1] + "/snooze", new { Days = 3, Reason = "away" }));
        Assert.Equal("away", body.GetProperty("snoozeReason").GetString());
        var stored = Stored(workflowId).Activities[1];
        // Only the day part of SkippedDate is compared with three days from now.
        Assert.Equal(DateTime.Now.AddDays(3).Date, stored.SkippedDate!.Value.Date);
        Assert.Equal("away", stored.InternalStatusNote);
    }

    [Fact]
    public async Task Plugin_scenarios_list_and_insert_below_an_activity()
    {
        var (workflowId, _, ids) = await NewWorkflowAsync();
        int pluginId;
        // The true argument marks this two-step template as a plug-in scenario.
        using (var scope = factory.Services.CreateScope())
            pluginId = await Seed.TemplateAsync(scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<int>>(), true, "Survey", "Report");
        var scenarios = await Json(await client.GetAsync(Api + workflowId + "/activities/" + ids[0] + "/scenarios"));
        // The scenario list for the first activity must include the new plug-in template.
        Assert.Contains(scenarios.EnumerateArray(), s => s.GetProperty("templateId").GetInt32() == pluginId);
        // An activity ID is passed where a template ID belongs, and the test expects 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(Api + workflowId + "/activities/" + ids[0] + "/scenarios", new { TemplateId = ids[0] })).StatusCode);
        var body = await Json(await client.PostAsJsonAsync(Api + workflowId + "/activities/" + ids[0] + "/scenarios", new { TemplateId = pluginId }));
        // Both plug-in steps are inserted, so the workflow grows from 2 to 4 activities.
        Assert.Equal(2, body.GetProperty("insertedCount").GetInt32());
        var stored = Stored(workflowId).Activities;
        Assert.Equal(4, stored.Count);
        // The inserted activities are tagged with the plug-in template's ID.
        Assert.Equal(2, stored.Count(a => a.PluginWorkflowTemplateID == pluginId));

        // Once the first plug-in step is done, the open one becomes current.
        var plugged = stored.Where(a => a.PluginWorkflowTemplateID == pluginId).ToList();
        await Json(await client.PostAsJsonAsync(Api + workflowId + "/activities/" + plugged[0].IDWorkflowActivity + "/complete", new { }));
        Assert.Equal(plugged[1].IDWorkflowActivity, Stored(workflowId).Workflow.CurrentWorkflowActivityID);
    }
}
