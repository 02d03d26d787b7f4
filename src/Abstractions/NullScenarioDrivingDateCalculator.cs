using Talrenia.Common.Models;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Default implementation that returns null for all calculations.
/// For projects that don't use scenario-based driving dates.
/// </summary>
public class NullScenarioDrivingDateCalculator<TKey> : IScenarioDrivingDateCalculator<TKey>
    where TKey : struct, IEquatable<TKey>
{
    public Task<DateTime?> CalculateDrivingDateAsync(
        IWorkflow<TKey> workflow,
        IWorkflowActivity<TKey> activity,
        string drivingDateType,
        CancellationToken cancellationToken = default)
    {
        // Default: return null
        return Task.FromResult<DateTime?>(null);
    }

    /// <summary>
    /// Returns false for every type, so callers that check this first never ask for a date.
    /// </summary>
    public bool SupportsDrivingDateType(string drivingDateType)
    {
        // Default: support nothing
        return false;
    }
}
