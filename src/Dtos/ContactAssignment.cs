using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos;

/// <summary>
/// Data transfer object representing contact assignment information for an activity in the preview.
/// </summary>
/// <typeparam name="TKey">The type of the contact identifier (must be IEquatable).</typeparam>
/// <remarks>
/// Contact assignment exposes the resolved contact and the reason for that assignment,
/// allowing clients to understand and potentially override automatic contact resolution.
/// </remarks>
public class ContactAssignment<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Gets or sets the contact ID for this activity.
    /// </summary>
    [JsonPropertyName("contactId")]
    public TKey? ContactId { get; set; }

    /// <summary>
    /// Gets or sets the contact display name (resolved from contact resolver if available).
    /// </summary>
    [JsonPropertyName("contactName")]
    public string? ContactName { get; set; }

    /// <summary>
    /// Gets or sets the reason for the contact assignment.
    /// </summary>
    [JsonPropertyName("assignmentReason")]
    public string? AssignmentReason { get; set; }
}
