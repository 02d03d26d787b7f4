using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.Common.Models;
using Talrenia.Workflow.Abstractions;

namespace Talrenia.Workflow.Testability;

/// <summary>
/// Pure calculation interface for workflow activity estimation.
///
/// No dependency on IWorkflowActivityTree or IWorkflowService — accepts only generic
/// primitives and Common model interfaces.
/// </summary>
public interface IEstimationCalculator<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Calculates the estimated date for an activity based on mode
    /// </summary>
    Task<EstimatedDateResult> CalculateEstimatedDateAsync(
        DateTime baseDate,
        IWorkflow<TKey> workflow,
        IWorkflowActivityTemplate activityTemplate,
        IWorkflowTemplateActivity templateActivity,
        IWorkflowActivity<TKey> activity,
        WorkflowEstimationMode mode,
        IBusinessHoursCalculator? businessHoursCalculator = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Calculates the estimated date for an activity using the given driving date type.
    /// When no scenario calculator supports this type, the built-in fallback is used.
    /// </summary>
    Task<EstimatedDateResult> CalculateEstimatedDateAsync(
        DateTime baseDate,
        IWorkflow<TKey> workflow,
        IWorkflowActivityTemplate activityTemplate,
        IWorkflowTemplateActivity templateActivity,
        IWorkflowActivity<TKey> activity,
        WorkflowEstimationMode mode,
        string drivingDateType,
        IBusinessHoursCalculator? businessHoursCalculator = null,
        IScenarioDrivingDateCalculator<TKey>? scenarioDrivingDateCalculator = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines the base date using the configured mode
    /// </summary>
    DateTime? GetBaseDate(
        IWorkflowActivity<TKey> previousActivity,
        EstimatedDateBaseMode mode);

    /// <summary>
    /// Recalculates estimated dates for activities that depend on <paramref name="startingActivity"/>.
    /// </summary>
    /// <param name="activities">Full collection of workflow activities.</param>
    /// <param name="startingActivity">The activity whose completion triggered the cascade.</param>
    /// <param name="startingDate">
    /// Explicit anchor for downstream navigation.
    /// When <c>null</c>, <paramref name="startingActivity"/>.<see cref="IWorkflowActivity{TKey}.CompletedDate"/> is used.
    /// </param>
    /// <param name="includeStarting">
    /// When <c>false</c>, recalculation begins with <paramref name="startingActivity"/>'s successors.
    /// When <c>true</c>, <paramref name="startingActivity"/> itself is recalculated first.
    /// </param>
    /// <param name="mode">Estimation mode.</param>
    /// <param name="businessHoursCalculator">Optional business-hours-aware estimator.</param>
    /// <param name="cancellationToken"></param>
    Task<IList<IWorkflowActivity<TKey>>> RecalculateEstimatedDatesAsync(
        IList<IWorkflowActivity<TKey>> activities,
        IWorkflowActivity<TKey> startingActivity,
        DateTime? startingDate,
        bool includeStarting,
        WorkflowEstimationMode mode,
        IBusinessHoursCalculator? businessHoursCalculator = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Shifts the estimated dates of activities forward or backward by the specified number of hours.
    /// </summary>
    /// <param name="activities">The activities whose estimated dates should be updated.</param>
    /// <param name="shiftHours">
    /// Hours to shift. Positive values move dates forward, negative values move dates backward.
    /// </param>
    IList<IWorkflowActivity<TKey>> ShiftEstimatedDates(IList<IWorkflowActivity<TKey>> activities, double shiftHours);
}
