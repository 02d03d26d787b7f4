using System.Text.Json.Serialization;

using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow.Dtos;

/// <summary>
/// Data transfer object representing a hierarchical node in the workflow activity dependency tree.
/// Extends WorkflowActivityDto with dependency relationship data (children, blockers, blocks).
/// </summary>
/// <typeparam name="TKey">The type of the entity key (e.g., int, long, Guid).</typeparam>
/// <remarks>
/// <para>
/// Used for workflow replacement modal responses where users need to see activity dependencies.
/// Children are nested activities that this activity blocks - completing this unblocks children.
/// BlockedByIds are activities this activity waits for - this cannot complete until blockers are done.
/// BlocksIds are activities waiting for this activity - completing this will unblock them.
/// Includes computed properties (CanComplete) to indicate if activity can be completed based on blocker state.
/// </para>
/// </remarks>
public class ActivityTreeNodeDto<TKey> : WorkflowActivityDto<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Gets or sets nested child activities that this activity blocks.
    /// When this activity is complete, all child activities become available for work.
    /// </summary>
    [JsonPropertyName("children")]
    public List<ActivityTreeNodeDto<TKey>> Children { get; set; } = new();

    /// <summary>
    /// Gets or sets the IDs of activities that block this activity (are its prerequisites).
    /// This activity cannot complete until all listed blocker activities are complete.
    /// Always an empty list when created from a ViewModel.
    /// </summary>
    [JsonPropertyName("blockedByActivityIds")]
    public List<int> BlockedByActivityIds { get; set; } = new();

    /// <summary>
    /// Gets or sets the IDs of activities that are blocked by this activity (are waiting for it).
    /// When this activity is completed, all listed activities will be unblocked and become available.
    /// </summary>
    [JsonPropertyName("blocksActivityIds")]
    public List<int> BlocksActivityIds { get; set; } = new();

    /// <summary>
    /// Default constructor for ActivityTreeNodeDto.
    /// </summary>
    public ActivityTreeNodeDto() : base() { }

    /// <summary>
    /// Constructor from a WorkflowActivityViewModel instance.
    /// Populates basic activity information; dependency relationships are populated from ViewModel Blocks property.
    /// </summary>
    /// <param name="viewModel">The view model to convert.</param>
    /// <exception cref="ArgumentNullException">Thrown if viewModel is null.</exception>
    public ActivityTreeNodeDto(WorkflowActivityViewModel<TKey> viewModel)
        : base(viewModel)
    {
        // Blockers are always empty when built from a view model. Until a caller fills them,
        // CanComplete depends only on IsComplete and the two workflow flags.
        BlockedByActivityIds = new List<int>();
        // ToList copies Blocks into a new list, so later edits to the DTO do not touch the view
        // model. A null Blocks becomes an empty list.
        BlocksActivityIds = viewModel.Blocks?.ToList() ?? new List<int>();
    }

    /// <summary>
    /// Gets a value indicating whether the parent workflow is paused.
    /// </summary>
    [JsonPropertyName("isWorkflowPaused")]
    public bool IsWorkflowPaused { get; set; }

    /// <summary>
    /// Gets a value indicating whether the parent workflow is cancelled.
    /// </summary>
    [JsonPropertyName("isWorkflowCancelled")]
    public bool IsWorkflowCancelled { get; set; }

    /// <summary>
    /// Gets a value indicating whether this activity can be completed given its current blocker state.
    /// Returns true when not already complete AND has no unfinished blocking activities AND the parent workflow is not paused or cancelled.
    /// </summary>
    [JsonPropertyName("canComplete")]
    public bool CanComplete => !IsComplete && BlockedByActivityIds.Count == 0 && !IsWorkflowPaused && !IsWorkflowCancelled;

    /// <summary>
    /// Gets or sets the nesting level of this activity in the tree (0 for root activities, increasing for children).
    /// </summary>
    [JsonPropertyName("level")]
    public int Level { get; set; }
}
