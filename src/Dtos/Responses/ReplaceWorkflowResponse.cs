using System.Text.Json.Serialization;

namespace Talrenia.Workflow.Dtos.Responses;

/// <summary>
/// Response from the ReplaceWorkflow endpoint.
/// </summary>
/// <typeparam name="TKey">The type of the entity key (e.g., int, long, Guid).</typeparam>
public class ReplaceWorkflowResponse<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// The ID of the newly created workflow.
    /// </summary>
    [JsonPropertyName("newWorkflowId")]
    public int NewWorkflowId { get; set; }

    /// <summary>
    /// The activities in the new workflow with their dependency tree relationships.
    /// </summary>
    [JsonPropertyName("activities")]
    public List<ActivityTreeNodeDto<TKey>> Activities { get; set; } = new();
}
