using System.Threading;
using System.Threading.Tasks;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Optional plug-in for base-date types whose value depends on more than the
/// activity itself — e.g. an anticipated lease date on a renewal workflow,
/// or any cross-activity aggregate (avg / max / min of preceding actual completion dates).
///
/// Implementations are registered in DI.
/// When a template's driving date type matches one of the strings an
/// implementation declares via <see cref="SupportsDrivingDateType"/>,
/// <see cref="CalculateDrivingDateAsync"/> is called to get the dynamic base date.
///
/// If no implementation is registered, or none claims the type, the built-in
/// calculation is used.
/// </summary>
public interface IScenarioDrivingDateCalculator<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// True if this implementation understands the given drivingDateType string.
    /// The workflow falls back to the built-in calculator when no registered
    /// implementation supports the type.
    /// </summary>
    bool SupportsDrivingDateType(string drivingDateType);

    /// <summary>
    /// Compute the driving date for the given activity.
    /// </summary>
    /// <param name="workflow">Workflow context (reference date etc.)</param>
    /// <param name="activity">Activity whose estimated date is being recomputed</param>
    /// <param name="drivingDateType">The template's driving date type (guaranteed SupportsDrivingDateType == true)</param>
    /// <returns>Driving date, or null to fall back to the built-in calculator</returns>
    Task<System.DateTime?> CalculateDrivingDateAsync(
        IWorkflow<TKey> workflow,
        IWorkflowActivity<TKey> activity,
        string drivingDateType,
        CancellationToken cancellationToken = default);
}
