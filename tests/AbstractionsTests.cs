/*
 * Tests of the workflow building blocks, each run directly on in-memory view models with no
 * database: business-hours arithmetic, the template-code validator, estimated-date calculation,
 * the activity tree, scenario insertion in WorkflowHelperInMemory, and service registration.
 * Activities come from the Act factory, so each test sets only the fields it checks. The last test
 * starts the example host and resolves every default service from a request scope.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Workflow.Abstractions;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Extensions;
using Talrenia.Workflow.Models;
using Talrenia.Workflow.Testability;
using Talrenia.Workflow.ViewModels;
using Xunit;

namespace Talrenia.Workflow.Tests;

public class AbstractionsTests
{
    /// <summary>
    /// Only the named fields are set; the rest keep their defaults, such as HoursFrom, which tests
    /// set afterwards.
    /// </summary>
    private static WorkflowActivityViewModel<int> Act(int id, int? parent = null, decimal seq = 0, int total = 0,
        DateTime? completed = null, DateTime? estimated = null, int? plugin = null) => new()
    {
        IDWorkflowActivity = id, ParentWorkflowActivityID = parent, Sequence = seq, TotalSequence = total,
        CompletedDate = completed, EstimatedDate = estimated, PluginWorkflowTemplateID = plugin,
    };

    [Fact]
    public async Task Business_hours_skip_weekends_and_closed_hours()
    {
        var calc = new StandardBusinessHoursCalculator();
        var friday = new DateTime(2024, 1, 5);
        // Four cases: a span that ends the same afternoon, one that rolls from Friday into Monday,
        // a start on a Saturday that moves to Monday's opening, and a start before opening. The
        // fifth call passes Monday as a holiday, so the result lands on Tuesday.
        Assert.Equal(friday.AddHours(17), await calc.CalculateEstimatedDateAsync(friday.AddHours(15), 2));
        Assert.Equal(new DateTime(2024, 1, 8, 11, 0, 0), await calc.CalculateEstimatedDateAsync(friday.AddHours(15), 5));
        Assert.Equal(new DateTime(2024, 1, 8, 9, 0, 0), await calc.CalculateEstimatedDateAsync(new DateTime(2024, 1, 6, 10, 0, 0), 1));
        Assert.Equal(new DateTime(2024, 1, 5, 9, 0, 0), await calc.CalculateEstimatedDateAsync(friday.AddHours(6), 1));
        Assert.Equal(new DateTime(2024, 1, 9, 9, 0, 0), await calc.CalculateEstimatedDateAsync(friday.AddHours(18), 1, new[] { new DateTime(2024, 1, 8) }));
        Assert.False(calc.IsBusinessDay(new DateTime(2024, 1, 7)));
    }

    [Fact]
    public void Template_code_is_immutable_only_when_enforced()
    {
        var original = new WorkflowTemplate { Code = "ONBOARD" };
        var strict = new TemplateCodeImmutabilityValidator(true);
        // Only case differs here, yet it still counts as a change when immutability is enforced.
        Assert.False(strict.ValidateCodeChange(original, new WorkflowTemplate { Code = "onboard" }).IsValid);
        Assert.True(strict.ValidateCodeChange(original, new WorkflowTemplate { Code = "ONBOARD" }).IsValid);
        // With no original template, as when one is first created, any code passes.
        Assert.True(strict.ValidateCodeChange(null, new WorkflowTemplate { Code = "NEW" }).IsValid);
        Assert.True(new TemplateCodeImmutabilityValidator(false).ValidateCodeChange(original, new WorkflowTemplate { Code = "X" }).IsValid);
    }

    [Fact]
    public async Task Estimated_dates_take_their_base_and_shift_only_open_estimates()
    {
        var calc = new EstimationCalculator<int>();
        var estimated = new DateTime(2024, 1, 10);
        var open = Act(1, estimated: estimated);
        // An open activity has no completed date, so only the fallback mode returns its estimate;
        // CompletedDateOnly gives null.
        Assert.Equal(estimated, calc.GetBaseDate(open, EstimatedDateBaseMode.CompletedDateWithFallback));
        Assert.Null(calc.GetBaseDate(open, EstimatedDateBaseMode.CompletedDateOnly));
        Assert.Null(calc.GetBaseDate(null, EstimatedDateBaseMode.CompletedDateWithFallback));

        var done = Act(2, completed: estimated, estimated: estimated);
        var none = Act(3);
        // The -24 hours moves only the activity that is open and has an estimate; the completed
        // one and the one without an estimate stay as they are, and only the moved one is
        // returned.
        var shifted = calc.ShiftEstimatedDates(new List<IWorkflowActivity<int>> { open, done, none }, -24);
        Assert.Equal(new[] { 1 }, shifted.Select(a => a.IDWorkflowActivity));
        Assert.Equal(estimated.AddDays(-1), open.EstimatedDate);
        Assert.Equal(estimated, done.EstimatedDate);

        // The template's hours win over the activity's, counted in business hours when a calculator is given.
        var activity = Act(4);
        activity.HoursFrom = 1;
        // The template's 5 hours replace the activity's 1. Counted in business hours from Friday
        // 15:00, they give Monday 11:00, the same result as the five-hour case above.
        var result = await calc.CalculateEstimatedDateAsync(new DateTime(2024, 1, 5, 15, 0, 0), null!, null, new WorkflowTemplateActivity { HoursFrom = 5 },
            activity, WorkflowEstimationMode.AllActivitiesUpfront, new StandardBusinessHoursCalculator());
        Assert.Equal(new DateTime(2024, 1, 8, 11, 0, 0), result.EstimatedDate);

        // With no starting date the starting activity's completion anchors the chain, each estimate the base of the next.
        var start = Act(5, total: 0, completed: new DateTime(2024, 2, 1));
        var second = Act(6, total: 1);
        var third = Act(7, total: 2);
        second.HoursFrom = 2;
        third.HoursFrom = 3;
        // No business-hours calculator is given, so plain hours add up: 1 Feb 00:00 + 2 h gives
        // 02:00 for the second activity, then + 3 h gives 05:00 for the third. The starting
        // activity is not in the returned list.
        var recalculated = await calc.RecalculateEstimatedDatesAsync(new List<IWorkflowActivity<int>> { start, second, third }, start, null, false,
            WorkflowEstimationMode.AllActivitiesUpfront);
        Assert.Equal(new[] { 6, 7 }, recalculated.Select(a => a.IDWorkflowActivity));
        Assert.Equal(new DateTime(2024, 2, 1, 5, 0, 0), third.EstimatedDate);
    }

    [Fact]
    public void Tree_groups_children_picks_current_and_finds_open_plugins()
    {
        var root = Act(1, seq: 1, total: 0);
        var child1 = Act(2, parent: 1, seq: 2, total: 2);
        var child0 = Act(3, parent: 1, seq: 1, total: 1, completed: DateTime.Today);
        var next = Act(4, seq: 2, total: 3);
        var all = new List<WorkflowActivityViewModel<int>> { root, child1, child0, next };
        var tree = new WorkflowActivityTree<int>();
        tree.BuildTree(all);

        // Children come back ordered by Sequence, so child0 (sequence 1) comes before child1
        // (sequence 2), whatever their order in the input list.
        Assert.Equal(new[] { 3, 2 }, tree.GetChildren(1).Select(a => a.IDWorkflowActivity));
        Assert.Equal(new[] { 1, 4 }, tree.GetTree()[0].Select(a => a.IDWorkflowActivity));
        Assert.Equal(4, tree.GetNextSibling(root)!.IDWorkflowActivity);
        tree.UpdateTotalSequence();
        // The values are listed in input order; they show a depth-first numbering: root 0, child0
        // 1, child1 2, next 3.
        Assert.Equal(new int?[] { 0, 2, 1, 3 }, all.Select(a => a.TotalSequence));

        // By default the first open activity in order is current, even though it is a parent. The
        // skipping mode passes over root because child1 is still open; child0 is completed, so
        // child1 is chosen.
        Assert.Equal(1, tree.GetCurrentActivity(all)!.IDWorkflowActivity);
        tree.ActivitySelectionMode = CurrentActivityMode.SkipParentsWithOpenChildren;
        Assert.Equal(2, tree.GetCurrentActivity(all)!.IDWorkflowActivity);

        // An activity counts as an open plugin only when it has a plugin template ID and no
        // completed date.
        Assert.False(tree.HasOpenPluginActivity(all));
        next.PluginWorkflowTemplateID = 9;
        Assert.True(tree.HasOpenPluginActivity(all));
        next.CompletedDate = DateTime.Today;
        Assert.False(tree.HasOpenPluginActivity(all));
    }

    [Fact]
    public void Completing_a_step_backfills_an_earlier_sibling_from_the_next_completed_sibling()
    {
        var done = new DateTime(2024, 3, 1);
        var open = Act(21, parent: 20, seq: 1);
        open.BackfillDates = true;
        var model = Act(22, parent: 20, seq: 3, completed: done);
        // A later completion under another parent, between the two in sequence.
        var data = new[] { Act(20, seq: 1), Act(30, seq: 2), open, Act(31, parent: 30, seq: 2, completed: done.AddDays(8)), model };

        // Activity 31 completes later but sits under another parent, so the backfilled date comes
        // from model, the completed sibling under parent 20.
        new WorkflowActivityTree<int>().ActivitySetComplete(data, model);

        Assert.Equal(done, open.CompletedDate);
    }

    [Fact]
    public void Child_scenario_is_inserted_under_its_parent_with_mapped_ids()
    {
        var parent = Act(10, seq: 1);
        var existing = Act(11, parent: 10, seq: 3);
        var helper = new WorkflowHelperInMemory<int>();
        helper.SetDataTree(new[] { parent, existing });
        var template = new WorkflowTemplate { IsChild = true, BlocksParent = true, CompletesParent = true };
        var data = new List<WorkflowTemplateActivityViewModel>
        {
            new() { IDWorkflowTemplateActivity = 100, WorkflowActivityTemplateID = 5, Sequence = 1, Blocks = new() { 101 } },
            new() { IDWorkflowTemplateActivity = 101, WorkflowActivityTemplateID = 6, Sequence = 1, ParentWorkflowActivityTemplateID = 100 },
        };

        // Each template activity ID maps to a new activity with a negative ID that is not yet
        // saved. The sub-activity's parent link and the top activity's block list use those new
        // IDs.
        var result = helper.InsertScenario(template, data, parent, helper.GetDataTree(), "plugged");

        var top = result.NewActivities[100];
        var sub = result.NewActivities[101];
        Assert.True(top.IDWorkflowActivity < 0 && sub.IDWorkflowActivity < 0);
        Assert.Equal(10, top.ParentWorkflowActivityID);
        Assert.Equal(5m, top.Sequence);
        Assert.Equal(top.IDWorkflowActivity, sub.ParentWorkflowActivityID);
        // Because the template sets BlocksParent, the parent's ID 10 is added after the mapped ID.
        Assert.Equal(new[] { sub.IDWorkflowActivity, 10 }, top.Blocks);
        Assert.Equal("plugged", top.StatusNote);
        // Only the top-level activity is started; its sub-activity stays unstarted.
        Assert.NotNull(top.StartedDate);
        Assert.Null(sub.StartedDate);
        Assert.True(parent.BackfillDates);
        // The template data's own Blocks list still holds the template ID, so the mapping writes
        // to the new activities only.
        Assert.Equal(new[] { 101 }, data[0].Blocks);
    }

    [Fact]
    public void AddWorkflowApi_rejects_wrong_custom_types_and_keeps_earlier_registrations()
    {
        var services = new ServiceCollection();
        // The resolver's key type is long while the API is registered for int, so registration
        // throws.
        Assert.Throws<InvalidOperationException>(() =>
            services.AddWorkflowApi<int>(o => o.ContactResolverType = typeof(NullContactResolver<long>)));

        services = new ServiceCollection();
        var mine = new TemplateCodeImmutabilityValidator(false);
        services.AddSingleton<ITemplateCodeValidator>(mine);
        // The validator registered before AddWorkflowApi is kept, even though the option asks for
        // an enforcing one.
        services.AddWorkflowApi<int>(o => o.EnforceCodeImmutability = true);
        Assert.Same(mine, services.BuildServiceProvider().GetRequiredService<ITemplateCodeValidator>());
    }

    [Fact]
    public void Example_host_resolves_every_registered_default()
    {
        // Program is the example host. Services are resolved from a created scope rather than the
        // root provider, so registrations with a scoped lifetime can resolve too.
        using var factory = new WebApplicationFactory<Program>();
        using var scope = factory.Services.CreateScope();
        var sp = scope.ServiceProvider;
        Assert.IsType<EfWorkflowRepository<int>>(sp.GetRequiredService<IWorkflowRepository<int>>());
        Assert.IsType<EstimationCalculator<int>>(sp.GetRequiredService<IEstimationCalculator<int>>());
        Assert.IsType<WorkflowActivityTree<int>>(sp.GetRequiredService<IWorkflowActivityTree<int>>());
        Assert.IsType<StandardBusinessHoursCalculator>(sp.GetRequiredService<IBusinessHoursCalculator>());
        sp.GetRequiredService<IContactResolver<int>>();
        sp.GetRequiredService<IWorkflowEventHandler<int>>();
        sp.GetRequiredService<IExternalSystemIntegration<int>>();
        sp.GetRequiredService<ITemplateFilter>();
        sp.GetRequiredService<ITemplateCodeValidator>();
        sp.GetRequiredService<IScenarioDrivingDateCalculator<int>>();
    }
}
