using System.Text.Json.Serialization;
using Talrenia.Common.Models;
using Talrenia.Workflow.Dtos;

namespace Talrenia.Workflow.Dtos.Responses;

/// <summary>
/// Response model for the save activities endpoint.
/// Contains information about the save operations.
/// </summary>
/// <typeparam name="TKey">The type of the entity key.</typeparam>
public class SaveActivitiesResponse<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Gets or sets the count of activities that were successfully updated.
    /// </summary>
    [JsonPropertyName("updatedCount")]
    public int UpdatedCount { get; set; }

    /// <summary>
    /// Gets or sets the updated activities as flat DTOs with estimatedDate and contactId.
    /// </summary>
    [JsonPropertyName("updatedActivities")]
    public List<WorkflowActivityDto<TKey>> UpdatedActivities { get; set; } = new();
}
