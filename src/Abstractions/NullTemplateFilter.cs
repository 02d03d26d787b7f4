using Talrenia.Common.Models;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Default implementation that includes all activities.
/// Used when no filtering is required.
/// </summary>
public class NullTemplateFilter : ITemplateFilter
{
    /// <summary>
    /// Default: include all activities without filtering.
    /// </summary>
    public bool ShouldIncludeActivity(
        IWorkflowTemplateActivity templateActivity,
        IWorkflowActivityTemplate activityTemplate)
    {
        // Default: include all template activities
        return true;
    }
}
