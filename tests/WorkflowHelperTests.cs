/*
 * Calls WorkflowHelper<int> as the host registers it. Tests seed rows through the scoped context
 * and check the stored rows through a separate TestDb context. Each test instance builds its own
 * host and a single scope that lives until Dispose, so db and helper share that scope for the
 * whole test. The cases cover creation by ID and by code, loading, completing and uncompleting,
 * activity queries by record, scenario completion, template copying, resuming and date
 * recalculation.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Workflow.Data;
using Xunit;

namespace Talrenia.Workflow.Tests;

/// <summary>The public calls of WorkflowHelper&lt;int&gt; as the example host registers it.</summary>
public class WorkflowHelperTests : IDisposable
{
    private readonly WebApplicationFactory<Program> factory = new();
    private readonly IServiceScope scope;
    private readonly IWorkflowDbContext<int> db;
    private readonly WorkflowHelper<int> helper;

    public WorkflowHelperTests()
    {
        scope = factory.Services.CreateScope();
        db = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<int>>();
        // The cast reaches the concrete class's members, such as the CreateWorkflow overloads used
        // here.
        helper = (WorkflowHelper<int>)scope.ServiceProvider.GetRequiredService<IWorkflowHelper<int>>();
    }

    public void Dispose()
    {
        // The scope is disposed before the factory whose container created it.
        scope.Dispose();
        factory.Dispose();
    }

    private static List<Talrenia.Workflow.Models.IWorkflowActivity<int>> Stored(int workflowId)
    {
        using var check = TestDb.NewContext();
        // Ordered by TotalSequence so that list indexes follow step order.
        return check.WorkflowActivity.Where(a => a.WorkflowID == workflowId).OrderBy(a => a.TotalSequence).ToList();
    }

    [Fact]
    public async Task Create_load_and_complete()
    {
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        // A third step repeats the first step's activity.
        var repeat = db.WorkflowTemplateActivity.New();
        repeat.WorkflowTemplateID = templateId;
        // Takes the activity template of step 1, so steps 1 and 3 share one activity-template ID.
        repeat.WorkflowActivityTemplateID = db.WorkflowTemplateActivity.Single(a => a.WorkflowTemplateID == templateId && a.Sequence == 1).WorkflowActivityTemplateID;
        repeat.Sequence = 3;
        db.WorkflowTemplateActivity.Add(repeat);
        await db.SaveChangesAsync();

        var workflowId = await helper.CreateWorkflow("Customer", 5, templateId, "tester");
        var activities = await helper.LoadWorkflowActivities(workflowId, true);
        Assert.Equal(new[] { "Call", "Visit", "Call" }, activities.Select(a => a.ActivityTitle));
        // The first activity is expected to be started as soon as the workflow is created.
        Assert.NotNull(activities[0].StartedDate);

        // Completing by activity-template ID completes only step 1, even though step 3 shares that
        // ID.
        await helper.CompleteActivity(workflowId, activities[0].WorkflowActivityTemplateID);

        var stored = Stored(workflowId);
        Assert.NotNull(stored[0].CompletedDate);
        Assert.Null(stored[1].CompletedDate);
        Assert.Null(stored[2].CompletedDate);

        // Completing the same activity again completes its open repeat, not the finished step.
        await helper.CompleteActivity(workflowId, activities[0].WorkflowActivityTemplateID);
        // Step 1's completion date is unchanged, which shows the second call went to step 3.
        Assert.Equal(stored[0].CompletedDate, Stored(workflowId)[0].CompletedDate);
        Assert.NotNull(Stored(workflowId)[2].CompletedDate);
    }

    [Fact]
    public async Task Create_by_template_code_with_a_prepended_scenario_and_an_unknown_code_creates_nothing()
    {
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        var code = db.WorkflowTemplate.Single(a => a.IDWorkflowTemplate == templateId).Code;

        var scenarioId = await Seed.TemplateAsync(db, true, "Check");

        // Creation by template code with a list of scenario IDs returns a nullable ID, and it is
        // null when the code matches no template.
        var workflowId = await helper.CreateWorkflow("Customer", 6, code, "tester", new List<int> { scenarioId });
        // The prepended scenario's step comes first.
        var activities = await helper.LoadWorkflowActivities(workflowId!.Value, true);
        // Check, from the scenario, comes before the template's own steps in TotalSequence order.
        Assert.Equal(new[] { "Check", "Call", "Visit" }, activities.OrderBy(a => a.TotalSequence).Select(a => a.ActivityTitle));
        Assert.Null(await helper.CreateWorkflow("Customer", 6, "NO-SUCH-CODE", "tester"));
    }

    [Fact]
    public async Task Get_activities_of_a_record_all_or_by_template()
    {
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        var workflowId = await helper.CreateWorkflow("Customer", 13, templateId, "tester");
        var stored = Stored(workflowId);

        // A null filter returns every activity of record 13; counting only this workflow's rows
        // ignores others stored for the same record.
        Assert.Equal(2, (await helper.GetActivities(13, "Customer", null)).Count(a => a.WorkflowID == workflowId));
        // Filtering by the Visit activity template gives exactly that one activity.
        var visit = await helper.GetActivities(13, "Customer", new List<int> { stored[1].WorkflowActivityTemplateID });
        Assert.Equal(stored[1].IDWorkflowActivity, Assert.Single(visit).IDWorkflowActivity);
    }

    [Fact]
    public async Task Uncomplete_clears_the_completed_date()
    {
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        var workflowId = await helper.CreateWorkflow("Customer", 7, templateId, "tester");
        var first = Stored(workflowId)[0];
        await helper.CompleteActivity(workflowId, first.WorkflowActivityTemplateID);
        Assert.NotNull(Stored(workflowId)[0].CompletedDate);

        await helper.UncompleteActivity(workflowId, first.WorkflowActivityTemplateID);
        Assert.Null(Stored(workflowId)[0].CompletedDate);
    }

    [Fact]
    public async Task Complete_scenario_only_moves_an_active_workflow()
    {
        var templateId = await Seed.TemplateAsync(db, "Call");
        var workflowId = await helper.CreateWorkflow("Customer", 8, templateId, "tester");
        var done = new DateTime(2026, 3, 1, 12, 0, 0);

        // The first call completes the active workflow with the given date; the second, one day
        // later, must leave that date in place. The test saves after each call before the check
        // context reads the row.
        await helper.CompleteScenario(workflowId, done);
        await db.SaveChangesAsync();
        await helper.CompleteScenario(workflowId, done.AddDays(1));
        await db.SaveChangesAsync();

        using var check = TestDb.NewContext();
        var workflow = check.Workflow.Single(a => a.IDWorkflow == workflowId);
        Assert.Equal("Completed", workflow.WorkflowStatusSys);
        Assert.Equal(done, workflow.CompletedDate);
    }

    [Fact]
    public async Task Copy_template_copies_steps_and_template_table_rows()
    {
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        // Raw SQL adds a Template_WorkflowActivityTemplate row for the template, with
        // ClosingActivity set to 1.
        await db.Database.ExecuteSqlRawAsync("INSERT INTO Template_WorkflowActivityTemplate (IDWorkflowTemplate, Code, Description, ClosingActivity) VALUES ({0}, 'CALL', 'Call', 1)", templateId);
        // The new row's ID is taken as the highest ID in that table.
        var parentId = await db.Database.SqlQueryRaw<int>("SELECT MAX(IDWorkflowActivityTemplate) AS Value FROM Template_WorkflowActivityTemplate").SingleAsync();
        // Adds a timing row that uses that ID as both parent and activity, with HoursFrom 4.
        await db.Database.ExecuteSqlRawAsync("INSERT INTO Template_WorkflowTemplateActivity (IDWorkflowTemplate, IDParentWorkflowActivityTemplate, IDWorkflowActivityTemplate, Sequence, HoursFrom) VALUES ({0}, {1}, {1}, 1, 4)", templateId, parentId);

        var copyId = await helper.CopyWorkflowTemplate(templateId, "COPY" + Guid.NewGuid().ToString("N")[..8], null);

        using var check = TestDb.NewContext();
        // Both steps are copied to the new template.
        Assert.Equal(2, check.WorkflowTemplateActivity.Count(a => a.WorkflowTemplateID == copyId));
        // The copy is expected to have one template-table row, with ClosingActivity 0.
        var copied = await check.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM Template_WorkflowActivityTemplate WHERE IDWorkflowTemplate = {0} AND ClosingActivity = 0", copyId).SingleAsync();
        Assert.Equal(1, copied);
        // Two timing rows refer to the parent ID, the original and its copy, so the copy keeps the
        // same parent reference.
        var timings = await check.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM Template_WorkflowTemplateActivity WHERE IDParentWorkflowActivityTemplate = {0}", parentId).SingleAsync();
        Assert.Equal(2, timings);
    }

    [Fact]
    public async Task Resume_shifts_estimated_dates_by_the_pause()
    {
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        var workflowId = await helper.CreateWorkflow("Customer", 9, templateId, "tester");
        var workflow = db.Workflow.Single(a => a.IDWorkflow == workflowId);
        var before = Stored(workflowId).Select(a => a.EstimatedDate!.Value).ToList();
        // PausedDate is set 30 hours back on the tracked entity only, and is not saved.
        workflow.PausedDate = DateTime.Now.AddHours(-30);

        // Resuming 30 hours after the pause must move each returned estimate forward by 30 hours,
        // to within one second.
        var shifted = await helper.ResumeWorkflowAsync(workflow, workflow.PausedDate.Value.AddHours(30));

        var after = shifted.OrderBy(a => a.TotalSequence).Select(a => a.EstimatedDate!.Value).ToList();
        Assert.Equal(before.Count, after.Count);
        Assert.All(before.Zip(after), p => Assert.True(Math.Abs((p.First.AddHours(30) - p.Second).TotalSeconds) < 1));
    }

    [Fact]
    public async Task Recalculate_estimated_dates_from_an_activity()
    {
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");
        // Every step gets HoursFrom 24, so each estimate depends on a single fixed offset.
        foreach (var step in db.WorkflowTemplateActivity.Where(a => a.WorkflowTemplateID == templateId).ToList())
            step.HoursFrom = 24;
        await db.SaveChangesAsync();
        var workflowId = await helper.CreateWorkflow("Customer", 10, templateId, "tester");
        var start = new DateTime(2026, 5, 4, 9, 0, 0);
        var first = Stored(workflowId)[0];

        // Recalculates from the first activity: it keeps its stored estimate, and the second
        // activity becomes start plus 24 hours.
        await helper.RecalculateRemainingEstimatedDatesAsync(first.IDWorkflowActivity, start);

        // Only the activities after the starting one are estimated, from the starting date.
        Assert.Equal(new DateTime?[] { first.EstimatedDate, start.AddHours(24) }, Stored(workflowId).Select(a => a.EstimatedDate));
    }
}
