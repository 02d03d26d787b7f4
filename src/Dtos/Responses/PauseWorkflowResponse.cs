using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Responses;

/// <summary>
/// Response model for the pause workflow endpoint.
/// Contains the workflow ID and confirmed pause timestamp.
/// </summary>
public class PauseWorkflowResponse
{
    /// <summary>
    /// Gets or sets the timestamp when the workflow was paused.
    /// </summary>
    [JsonPropertyName("pausedDate")]
    public DateTime PausedDate { get; set; }

    /// <summary>
    /// Gets or sets the ID of the paused workflow.
    /// </summary>
    [JsonPropertyName("workflowId")]
    public int WorkflowId { get; set; }
}
