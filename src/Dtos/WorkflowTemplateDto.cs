using System.Text.Json.Serialization;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow.Dtos;

/// <summary>
/// Data transfer object representing a workflow template definition.
/// Flat structure without navigation properties for efficient serialization.
/// </summary>
/// <remarks>
/// <para>
/// Used for API responses containing workflow template data. Converted from
/// <see cref="WorkflowTemplateViewModel"/> instances using a null-safe constructor.
/// </para>
/// </remarks>
public class WorkflowTemplateDto
{
    /// <summary>
    /// Gets or sets the workflow template ID (matches IDWorkflowTemplate from the ViewModel).
    /// </summary>
    [JsonPropertyName("templateId")]
    public int TemplateId { get; set; }

    /// <summary>
    /// Gets or sets the workflow template code (unique identifier).
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the workflow template title or description.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the workflow template detailed description.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets whether this is a plugin/special scenario (not a regular task).
    /// </summary>
    [JsonPropertyName("isPlugin")]
    public bool IsPlugin { get; set; }

    /// <summary>
    /// Gets or sets the number of activities in this workflow template.
    /// </summary>
    [JsonPropertyName("activityCount")]
    public int ActivityCount { get; set; }

    /// <summary>
    /// Default constructor for WorkflowTemplateDto.
    /// </summary>
    public WorkflowTemplateDto() { }

    /// <summary>
    /// Constructor from a WorkflowTemplateViewModel instance.
    /// </summary>
    /// <param name="viewModel">The view model to convert.</param>
    /// <param name="activityCount">The number of activities in the template.</param>
    /// <exception cref="ArgumentNullException">Thrown if viewModel is null.</exception>
    public WorkflowTemplateDto(WorkflowTemplateViewModel viewModel, int activityCount = 0)
    {
        // A null view model throws before any field is set.
        ArgumentNullException.ThrowIfNull(viewModel, nameof(viewModel));

        TemplateId = viewModel.IDWorkflowTemplate;
        // A null code becomes an empty string, so Code is never null.
        Code = viewModel.Code ?? string.Empty;
        Title = viewModel.Description ?? string.Empty;
        Description = viewModel.Description;
        IsPlugin = viewModel.PluginScenario;
        // When the caller passes no count, ActivityCount is 0. A zero here cannot be told apart
        // from a template that has no activities.
        ActivityCount = activityCount;
    }
}
