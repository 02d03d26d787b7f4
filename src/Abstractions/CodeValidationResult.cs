namespace Talrenia.Workflow.Abstractions;

/// <summary>
/// Result of validating a code change in a workflow template.
/// </summary>
public class CodeValidationResult
{
    public bool IsValid { get; }
    public string ErrorMessage { get; }

    public CodeValidationResult(bool isValid, string errorMessage)
    {
        IsValid = isValid;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Success carries a null error message; callers should check IsValid before reading it.
    /// </summary>
    public static CodeValidationResult Success() => new CodeValidationResult(true, null);
    public static CodeValidationResult Failure(string errorMessage) => new CodeValidationResult(false, errorMessage);
}
