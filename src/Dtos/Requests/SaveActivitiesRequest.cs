using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Requests;

/// <summary>
/// Request model for the save activities endpoint.
/// Allows updating estimated dates and contacts for one or multiple activities in a single call.
/// </summary>
/// <remarks>
/// <para>
/// Only activities provided in the Activities list will be updated.
/// Null fields in ActivityUpdateItem will not be used to update - only non-null values are applied.
/// </para>
/// </remarks>
public class SaveActivitiesRequest
{
    /// <summary>
    /// Gets or sets the list of activities to update.
    /// At least one activity must be provided.
    /// </summary>
    [Required(ErrorMessage = "Activities list is required.")]
    [MinLength(1, ErrorMessage = "At least one activity must be provided.")]
    [JsonPropertyName("activities")]
    public List<ActivityUpdateItem> Activities { get; set; } = new();
}

/// <summary>
/// DTO for a single activity update request.
/// </summary>
public class ActivityUpdateItem
{
    /// <summary>
    /// Gets or sets the ID of the activity to update.
    /// </summary>
    [Required(ErrorMessage = "ActivityId is required.")]
    [Range(1, int.MaxValue, ErrorMessage = "ActivityId must be greater than 0.")]
    [JsonPropertyName("activityId")]
    public int ActivityId { get; set; }

    /// <summary>
    /// Gets or sets the new estimated completion date for the activity.
    /// If null, the estimated date will not be updated.
    /// </summary>
    [JsonPropertyName("estimatedDate")]
    public DateTime? EstimatedDate { get; set; }

    /// <summary>
    /// Gets or sets the new contact ID to assign to the activity.
    /// If null, the contact assignment will not be updated.
    /// </summary>
    [JsonPropertyName("contactId")]
    public int? ContactId { get; set; }

    /// <summary>
    /// Gets or sets an optional status note for this activity (e.g., "Support desk being notified: need help!").
    /// If null, the status note will not be updated.
    /// </summary>
    [JsonPropertyName("statusNote")]
    public string? StatusNote { get; set; }
}
