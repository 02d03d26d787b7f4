using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Responses;

/// <summary>
/// Response model for the resume workflow endpoint.
/// Contains the resumed workflow ID, resume timestamp, and new due dates for all activities.
/// </summary>
public class ResumeWorkflowResponse
{
    /// <summary>
    /// Gets or sets the timestamp when the workflow was resumed.
    /// </summary>
    [JsonPropertyName("resumedDate")]
    public DateTime ResumedDate { get; set; }

    /// <summary>
    /// Gets or sets the ID of the resumed workflow.
    /// </summary>
    [JsonPropertyName("workflowId")]
    public int WorkflowId { get; set; }

    /// <summary>
    /// Gets or sets the new estimated dates for all activities in the workflow.
    /// </summary>
    [JsonPropertyName("newDueDates")]
    public Dictionary<int, DateTime> NewDueDates { get; set; } = new();
}
