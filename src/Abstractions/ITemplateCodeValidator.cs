using Talrenia.Common.Models;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Interface for validating that workflow template codes remain immutable.
/// 
/// The Code property of WorkflowTemplate is a stable identifier that cannot change
/// after the template has been created.
/// </summary>
public interface ITemplateCodeValidator
{
    /// <summary>
    /// Validates that a code change is allowed for the given template.
    /// </summary>
    /// <param name="originalTemplate">The template as it was loaded from database</param>
    /// <param name="modifiedTemplate">The template with modified properties</param>
    /// <returns>CodeValidationResult indicating if change is allowed with reason if not</returns>
    /// <remarks>
    /// If originalTemplate is null (new entity), change is always allowed.
    /// If originalTemplate exists and code differs, change is not allowed.
    /// 
    /// Only code changes are validated - other property changes always allowed.
    /// </remarks>
    CodeValidationResult ValidateCodeChange(
        IWorkflowTemplate? originalTemplate,
        IWorkflowTemplate modifiedTemplate);
}
