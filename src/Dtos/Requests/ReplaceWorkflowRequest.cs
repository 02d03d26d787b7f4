using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Requests;

/// <summary>
/// Request model for the ReplaceWorkflow endpoint.
/// To replace a workflow with a different template, provide the new template ID.
/// </summary>
public class ReplaceWorkflowRequest
{
    /// <summary>
    /// The ID of the new workflow template to replace the current one with.
    /// </summary>
    [Required(ErrorMessage = "TemplateId is required.")]
    [Range(1, int.MaxValue, ErrorMessage = "TemplateId must be greater than 0.")]
    [JsonPropertyName("templateId")]
    public int TemplateId { get; set; }
}
