using System.Text.Json.Serialization;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow.Dtos;

/// <summary>
/// Data transfer object representing a workflow instance for API responses.
/// </summary>
/// <typeparam name="TKey">The type of the entity key (e.g., int, long, Guid).</typeparam>
/// <remarks>
/// <para>
/// This DTO is designed for workflow response payloads where clients only need
/// essential workflow state and metadata. Uses a null-safe conversion from the
/// ViewModel to centralize mapping logic.
/// </para>
/// </remarks>
public class WorkflowDto<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Gets or sets the workflow ID (matches IDWorkflow from the ViewModel).
    /// </summary>
    [JsonPropertyName("workflowId")]
    public int WorkflowId { get; set; }

    /// <summary>
    /// Gets or sets the name of the database table this workflow references (e.g., "hotel", "booking").
    /// </summary>
    [JsonPropertyName("tableName")]
    public string TableName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the ID of the entity in the referenced table.
    /// </summary>
    [JsonPropertyName("recordId")]
    public TKey RecordId { get; set; }

    /// <summary>
    /// Gets or sets the foreign key reference to the workflow template.
    /// </summary>
    [JsonPropertyName("workflowTemplateId")]
    public int WorkflowTemplateId { get; set; }

    /// <summary>
    /// Gets or sets the workflow template name/title (if available).
    /// </summary>
    [JsonPropertyName("workflowTemplateName")]
    public string? WorkflowTemplateName { get; set; }

    /// <summary>
    /// Gets or sets the workflow status value from reference items (e.g., "Active", "Paused").
    /// </summary>
    [JsonPropertyName("workflowStatusSys")]
    public string WorkflowStatusSys { get; set; } = "Active";

    /// <summary>
    /// Gets or sets the date and time this workflow was started.
    /// </summary>
    [JsonPropertyName("startDate")]
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Gets or sets the date and time this workflow was paused (null if not paused).
    /// </summary>
    [JsonPropertyName("pausedDate")]
    public DateTime? PausedDate { get; set; }

    /// <summary>
    /// Gets or sets whether this workflow blocks other workflows from running on the same entity record.
    /// </summary>
    [JsonPropertyName("blocksOtherScenarios")]
    public bool BlocksOtherScenarios { get; set; }

    /// <summary>
    /// Gets or sets the current activity ID (the activity currently being worked on).
    /// </summary>
    [JsonPropertyName("currentActivityId")]
    public int? CurrentActivityId { get; set; }

    /// <summary>
    /// Default constructor for WorkflowDto.
    /// </summary>
    public WorkflowDto() { }

    /// <summary>
    /// Constructor from a WorkFlowViewModel instance.
    /// </summary>
    /// <param name="viewModel">The view model to convert.</param>
    /// <exception cref="ArgumentNullException">Thrown if viewModel is null.</exception>
    public WorkflowDto(WorkFlowViewModel<TKey> viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel, nameof(viewModel));

        WorkflowId = viewModel.IDWorkflow;
        // A null table name becomes an empty string, so TableName is never null.
        TableName = viewModel.TableName ?? string.Empty;
        // RecordId is non-nullable, so it always carries the view model's value, even when that
        // value is the key's default.
        RecordId = viewModel.RecordID;
        WorkflowTemplateId = viewModel.WorkflowTemplateID;
        WorkflowTemplateName = viewModel.WorkFlowTemplateTitle;
        // A null status falls back to "Active", the same value as the property initializer. A
        // workflow without a status is therefore reported as active.
        WorkflowStatusSys = viewModel.WorkflowStatusSys ?? "Active";
        StartDate = viewModel.StartDate;
        PausedDate = viewModel.PausedDate;
        BlocksOtherScenarios = viewModel.BlocksOtherScenarios;
        // This is null when the view model has no current activity.
        CurrentActivityId = viewModel.CurrentWorkflowActivityID;
    }
}
