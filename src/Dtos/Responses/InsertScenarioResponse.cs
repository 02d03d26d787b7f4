using System.Text.Json.Serialization;
using Talrenia.Workflow.Dtos;

namespace Talrenia.Workflow.Dtos.Responses;

/// <summary>
/// Response model for the insert scenario endpoint.
/// Indicates how many activities were inserted and their calculated estimated dates.
/// </summary>
/// <typeparam name="TKey">The type of the entity key.</typeparam>
public class InsertScenarioResponse<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Gets or sets the number of activities successfully inserted into the workflow.
    /// </summary>
    [JsonPropertyName("insertedCount")]
    public int InsertedCount { get; set; }

    /// <summary>
    /// Gets or sets the list of inserted activities with their calculated estimated dates and contact assignments.
    /// </summary>
    [JsonPropertyName("insertedActivities")]
    public List<WorkflowActivityDto<TKey>> InsertedActivities { get; set; } = new();
}
