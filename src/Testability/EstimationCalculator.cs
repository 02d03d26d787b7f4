/*
 * Estimates when workflow activities are due by adding a number of hours to a base date, either
 * directly or through an optional business-hours calculator. Before that, it can replace the base
 * date with a scenario driving date. Recalculation walks activities in TotalSequence order and
 * uses each new estimate as the base of the next, changing the activities in place and returning
 * the ones it changed. Shifting moves existing estimates by a fixed offset. The remaining helpers
 * pick a base date from a previous activity and decide whether a recalculation is due.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.Abstractions;

namespace Talrenia.Workflow.Testability;

public class EstimatedDateResult
{
    public DateTime? EstimatedDate { get; set; }
    public DateTime BaseDate { get; set; }
}

public class EstimationCalculator<TKey> : IEstimationCalculator<TKey>
    where TKey : struct, IEquatable<TKey>
{
    public async Task<EstimatedDateResult> CalculateEstimatedDateAsync(
        DateTime baseDate,
        IWorkflow<TKey> workflow,
        IWorkflowActivityTemplate? activityTemplate,
        IWorkflowTemplateActivity? templateActivity,
        IWorkflowActivity<TKey> activity,
        WorkflowEstimationMode mode,
        IBusinessHoursCalculator? businessHoursCalculator = null,
        CancellationToken cancellationToken = default)
    {
        // Delegates with no driving-date type and no scenario calculator, so the driving-date step
        // is skipped and baseDate is used as given.
        return await CalculateEstimatedDateAsync(
            baseDate, workflow, activityTemplate, templateActivity,
            activity, mode, null, businessHoursCalculator, null, cancellationToken);
    }

    public async Task<EstimatedDateResult> CalculateEstimatedDateAsync(
        DateTime baseDate,
        IWorkflow<TKey> workflow,
        IWorkflowActivityTemplate? activityTemplate,
        IWorkflowTemplateActivity? templateActivity,
        IWorkflowActivity<TKey> activity,
        WorkflowEstimationMode mode,
        string? drivingDateType,
        IBusinessHoursCalculator? businessHoursCalculator = null,
        IScenarioDrivingDateCalculator<TKey>? scenarioDrivingDateCalculator = null,
        CancellationToken cancellationToken = default)
    {
        DateTime effectiveBaseDate = baseDate;

        // If driving-date scenario calculator is available, compute the driving date
        if (!string.IsNullOrEmpty(drivingDateType)
            && scenarioDrivingDateCalculator != null
            && scenarioDrivingDateCalculator.SupportsDrivingDateType(drivingDateType)
            && workflow != null)
        {
            var drivingDate = await scenarioDrivingDateCalculator.CalculateDrivingDateAsync(
                workflow: workflow,
                activity: activity,
                drivingDateType: drivingDateType,
                cancellationToken: cancellationToken);

            // A null driving date leaves the caller's baseDate in place.
            if (drivingDate.HasValue)
                effectiveBaseDate = drivingDate.Value;
        }

        // When a template activity is given, its hours value wins over the activity's own; without
        // one, the activity's HoursFrom is used.
        int hours = templateActivity?.HoursFrom ?? activity.HoursFrom;

        DateTime? estimatedDate;
        if (businessHoursCalculator != null)
        {
            estimatedDate = await businessHoursCalculator.CalculateEstimatedDateAsync(
                effectiveBaseDate, hours, cancellationToken);
        }
        else
        {
            // Counts plain clock hours, ignoring working time: a base of 09:00 plus 30 hours gives
            // 15:00 the next day.
            estimatedDate = effectiveBaseDate.AddHours(hours);
        }

        // BaseDate reports the date actually used, the driving date where one applied.
        return new EstimatedDateResult
        {
            BaseDate = effectiveBaseDate,
            EstimatedDate = estimatedDate
        };
    }

    public DateTime? GetBaseDate(IWorkflowActivity<TKey>? previousActivity, EstimatedDateBaseMode mode)
    {
        // With no previous activity there is nothing to base the date on, so the result is null.
        if (previousActivity == null) return null;

        // CompletedDateOnly returns null for an unfinished previous activity; any other mode falls
        // back to its estimated date.
        return mode switch
        {
            EstimatedDateBaseMode.CompletedDateOnly
                => previousActivity.CompletedDate,
            _
                => previousActivity.CompletedDate ?? previousActivity.EstimatedDate,
        };
    }

    public async Task<IList<IWorkflowActivity<TKey>>> RecalculateEstimatedDatesAsync(
        IList<IWorkflowActivity<TKey>> activities,
        IWorkflowActivity<TKey> startingActivity,
        DateTime? startingDate,
        bool includeStarting,
        WorkflowEstimationMode mode,
        IBusinessHoursCalculator? businessHoursCalculator = null,
        CancellationToken cancellationToken = default)
    {
        var modifiedActivities = new List<IWorkflowActivity<TKey>>();

        startingDate ??= startingActivity.CompletedDate;
        if (startingDate == null) return modifiedActivities;

        // Activities with no TotalSequence sort as zero, which places them first.
        var orderedActivities = activities.OrderBy(a => a.TotalSequence.GetValueOrDefault()).ToList();
        var startIndex = orderedActivities.FindIndex(a => a.IDWorkflowActivity == startingActivity.IDWorkflowActivity);
        // A starting activity not in the list, or no starting date and no completion date to fall
        // back on, yields an empty result and touches nothing.
        if (startIndex < 0) return modifiedActivities;

        // Excluding the start moves estimation to the following activity, while still basing it on
        // startingDate.
        if (!includeStarting) startIndex++;

        DateTime previousDate = startingDate.Value;

        for (int i = startIndex; i < orderedActivities.Count; i++)
        {
            var activity = orderedActivities[i];

            if (activity.CompletedDate != null)
            {
                // Skip activities that are already completed
                continue;
            }

            // In on-completion mode only the next activity is re-estimated.
            if (mode == WorkflowEstimationMode.SequentialOnCompletion
                && ((i > startIndex && !includeStarting) || (i > startIndex + 1 && includeStarting)))
            {
                // Completed activities are skipped before this check. With includeStarting and
                // startIndex 2, only indices 2 and 3 can be estimated and the loop stops at 4;
                // without includeStarting, only the activity at startIndex can be estimated.
                break;
            }

            // Uses the short overload with no workflow or templates, so hours come from
            // activity.HoursFrom. Without a business-hours calculator, a start of 09:00 with
            // HoursFrom 4 and then 2 gives 13:00 and then 15:00.
            var result = await this.CalculateEstimatedDateAsync(
                previousDate, null, null, null, activity, mode, businessHoursCalculator, cancellationToken);

            activity.EstimatedDate = result.EstimatedDate;
            // Each estimate is the base of the next, so the chain adds up.
            previousDate = result.EstimatedDate ?? result.BaseDate;

            // Only activities that received a new estimate are returned; skipped and completed
            // ones are not.
            modifiedActivities.Add(activity);
        }

        return modifiedActivities;
    }

    public IList<IWorkflowActivity<TKey>> ShiftEstimatedDates(
        IList<IWorkflowActivity<TKey>> activities,
        double shiftHours)
    {
        var modifiedActivities = new List<IWorkflowActivity<TKey>>();

        // A negative shiftHours moves estimates earlier; activities without an estimate are left
        // alone and not returned.
        foreach (var child in activities)
        {
            if (child.CompletedDate != null)
            {
                // Skip children that are already completed
                continue;
            }

            if (child.EstimatedDate != null)
            {
                child.EstimatedDate = child.EstimatedDate.Value.AddHours(shiftHours);
                modifiedActivities.Add(child);
            }
        }

        return modifiedActivities;
    }

    public bool ShouldRecalculate(
        EstimatedDateRecalculationMode mode,
        int completedActivitiesCount,
        DateTime? currentActivityEstimatedDate)
    {
        // Always forces a recalculation whatever the other arguments are.
        if (mode == EstimatedDateRecalculationMode.Always) return true;

        // Otherwise, recalculation happens once any activity has completed or when the current
        // activity has no estimate yet. For example, a count of 0 with an estimate already set
        // returns false.
        return completedActivitiesCount > 0 || currentActivityEstimatedDate == null;
    }
}
