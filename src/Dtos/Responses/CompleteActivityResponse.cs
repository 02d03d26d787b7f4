using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Responses;

/// <summary>
/// Response from the CompleteActivity endpoint.
/// </summary>
/// <typeparam name="TKey">The type of the entity key (e.g., int, long, Guid).</typeparam>
public class CompleteActivityResponse<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// The ID of the completed activity.
    /// </summary>
    [JsonPropertyName("activityId")]
    public int ActivityId { get; set; }

    /// <summary>
    /// The date/time the activity was completed.
    /// </summary>
    [JsonPropertyName("completedDate")]
    public DateTime CompletedDate { get; set; }

    /// <summary>
    /// The next activity to work on after this one is complete.
    /// Null if no more activities.
    /// </summary>
    [JsonPropertyName("nextActivity")]
    public WorkflowActivityDto<TKey>? NextActivity { get; set; }

    /// <summary>
    /// True if the workflow is now fully complete.
    /// </summary>
    [JsonPropertyName("isWorkflowComplete")]
    public bool IsWorkflowComplete { get; set; }
}
