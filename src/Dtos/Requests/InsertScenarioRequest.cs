using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Requests;

/// <summary>
/// Request model for the insert scenario endpoint.
/// Contains the template ID and optional note for the inserted workflow instance.
/// </summary>
/// <remarks>
/// <para>
/// Validates that TemplateId is greater than 0 via data annotations.
/// </para>
/// </remarks>
public class InsertScenarioRequest
{
    /// <summary>
    /// Gets or sets the ID of the workflow template to insert.
    /// </summary>
    [Required(ErrorMessage = "TemplateId is required.")]
    [Range(1, int.MaxValue, ErrorMessage = "TemplateId must be greater than 0.")]
    [JsonPropertyName("templateId")]
    public int TemplateId { get; set; }

    /// <summary>
    /// Gets or sets an optional note/description for the workflow instance being inserted.
    /// Typically used to store context like reroute reason (e.g., "Rerouted due to budget gaps").
    /// </summary>
    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
