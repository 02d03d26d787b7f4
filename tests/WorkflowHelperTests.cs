using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Workflow.Data;
using Xunit;

namespace Talrenia.Workflow.Tests;

public class WorkflowHelperTests
{
    [Fact]
    public async Task Create_load_and_complete()
    {
        using var factory = new WebApplicationFactory<Program>();
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IWorkflowDbContext<int>>();
        var helper = scope.ServiceProvider.GetRequiredService<IWorkflowHelper<int>>();
        var templateId = await Seed.TemplateAsync(db, "Call", "Visit");

        var workflowId = await ((WorkflowHelper<int>)helper).CreateWorkflow("Customer", 5, templateId, "tester");
        var activities = await helper.LoadWorkflowActivities(workflowId, true);
        Assert.Equal(new[] { "Call", "Visit" }, activities.Select(a => a.ActivityTitle));
        Assert.NotNull(activities[0].StartedDate);

        await helper.CompleteActivity(workflowId, activities[0].WorkflowActivityTemplateID);

        using var check = TestDb.NewContext();
        var stored = await check.WorkflowActivity.Where(a => a.WorkflowID == workflowId).OrderBy(a => a.TotalSequence).ToListAsync();
        Assert.NotNull(stored[0].CompletedDate);
        Assert.Null(stored[1].CompletedDate);
    }
}
