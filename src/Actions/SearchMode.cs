namespace Talrenia.Workflow.Actions;

/// <summary>
/// Which driving-date implementations are consulted.
/// </summary>
public enum SearchMode
{
    /// <summary>Consult any registered plugin that claims the type.</summary>
    All = 0,

    /// <summary>
    /// Consult only automatically discovered implementations.
    /// </summary>
    AutoDiscoverOnly = 1,
}
