using Talrenia.Common.Models;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Default implementation that allows all code changes.
/// </summary>
public class NullTemplateCodeValidator : ITemplateCodeValidator
{
    public CodeValidationResult ValidateCodeChange(
        IWorkflowTemplate originalTemplate,
        IWorkflowTemplate modifiedTemplate)
    {
        // Default: allow all code changes
        return CodeValidationResult.Success();
    }
}
