using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Requests;

/// <summary>
/// Request body for the UpdateActivityContact endpoint.
/// Allows changing the contact (operator/user) assigned to an activity.
/// </summary>
public class UpdateContactRequest
{
    /// <summary>
    /// The new contact ID to assign to the activity.
    /// </summary>
    [JsonPropertyName("contactId")]
    public int? ContactId { get; set; }
}
