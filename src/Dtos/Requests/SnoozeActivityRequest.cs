using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Requests;

/// <summary>
/// Request body for the SnoozeActivity endpoint.
/// Specifies how many days to snooze an activity.
/// </summary>
public class SnoozeActivityRequest
{
    /// <summary>
    /// Number of days to snooze the activity (1-365).
    /// </summary>
    [Required(ErrorMessage = "Days is required.")]
    [Range(1, 365, ErrorMessage = "Days must be between 1 and 365.")]
    [JsonPropertyName("days")]
    public int Days { get; set; }

    /// <summary>
    /// Gets or sets the reason the activity is snoozed.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
