using Talrenia.Common.Models;

namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Default implementation of template code immutability validation.
/// 
/// This validator enforces the core business rule that workflow template codes
/// are immutable after creation. It can be configured to be strict (enforce immutability)
/// or permissive (allow modification).
/// 
/// Service Registration:
/// <code>
/// services.AddScoped&lt;ITemplateCodeValidator&gt;(provider => 
///     new TemplateCodeImmutabilityValidator(enforceImmutability: true));
/// </code>
/// </summary>
public class TemplateCodeImmutabilityValidator : ITemplateCodeValidator
{
    private readonly bool _enforceImmutability;

    /// <summary>
    /// Initializes a new instance of the TemplateCodeImmutabilityValidator.
    /// </summary>
    /// <param name="enforceImmutability">
    /// If true, code changes are rejected with error message.
    /// If false, code changes are allowed (useful for testing/migration).
    /// </param>
    public TemplateCodeImmutabilityValidator(bool enforceImmutability)
    {
        _enforceImmutability = enforceImmutability;
    }

    /// <inheritdoc />
    public CodeValidationResult ValidateCodeChange(
        IWorkflowTemplate? originalTemplate,
        IWorkflowTemplate modifiedTemplate)
    {
        // If not enforcing, always allow
        if (!_enforceImmutability)
            return CodeValidationResult.Success();

        // If original is null (new entity), always allow
        if (originalTemplate == null)
            return CodeValidationResult.Success();

        // If enforcing, check if code has changed
        var originalCode = originalTemplate.Code;
        // modifiedTemplate is never null-checked. A null argument throws here.
        var modifiedCode = modifiedTemplate.Code;

        // The comparison is ordinal and case-sensitive, so "abc" to "ABC" is a change. Null to
        // null counts as equal.
        if (!string.Equals(originalCode, modifiedCode, StringComparison.Ordinal))
        {
            return CodeValidationResult.Failure(
                $"Template Code cannot be changed when code immutability is enforced. " +
                $"Original: '{originalCode ?? "(null)"}', Attempted: '{modifiedCode ?? "(null)"}'");
        }

        return CodeValidationResult.Success();
    }
}
