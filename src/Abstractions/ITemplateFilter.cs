using Talrenia.Common.Models;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Determines whether a template activity should be included in a workflow instance.
/// Projects inject custom filters via DI to control which activities are included.
/// </summary>
public interface ITemplateFilter
{
    /// <summary>
    /// Determines if a template activity should be included in the workflow.
    /// </summary>
    /// <param name="templateActivity">The activity template being evaluated</param>
    /// <param name="activityTemplate">The activity identifier/name</param>
    /// <returns>True if the activity should be included, false to skip it</returns>
    bool ShouldIncludeActivity(
        IWorkflowTemplateActivity templateActivity,
        IWorkflowActivityTemplate activityTemplate);
}
