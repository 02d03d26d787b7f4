using System.Text.Json.Serialization;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow.Dtos;

/// <summary>
/// Data transfer object representing a workflow activity for API responses.
/// Flat structure with all necessary fields including computed ones for efficient client consumption.
/// </summary>
/// <typeparam name="TKey">The type of the entity key (e.g., int, long, Guid).</typeparam>
/// <remarks>
/// <para>
/// This DTO is designed for workflow activity responses where clients need flat, denormalized data.
/// Includes computed fields (ActivityName, Sequence, TotalSequence) that aren't directly stored in the database.
/// Null-safe conversions via constructor overloads handle ViewModel and Model inputs.
/// </para>
/// </remarks>
public class WorkflowActivityDto<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Gets or sets the activity ID.
    /// </summary>
    [JsonPropertyName("activityId")]
    public int ActivityId { get; set; }

    /// <summary>
    /// Gets or sets the foreign key reference to the parent workflow instance.
    /// </summary>
    [JsonPropertyName("workflowId")]
    public int WorkflowId { get; set; }

    /// <summary>
    /// Gets or sets the foreign key reference to the workflow activity template.
    /// </summary>
    [JsonPropertyName("activityTemplateId")]
    public int? ActivityTemplateId { get; set; }

    /// <summary>
    /// Gets or sets the activity name/title from the template.
    /// </summary>
    [JsonPropertyName("activityName")]
    public string ActivityName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the activity code or email template title.
    /// </summary>
    [JsonPropertyName("activityCode")]
    public string? ActivityCode { get; set; }

    /// <summary>
    /// Gets or sets the sequence order in the workflow.
    /// </summary>
    [JsonPropertyName("sequence")]
    public int Sequence { get; set; }

    /// <summary>
    /// Gets or sets the total number of activities in the workflow.
    /// </summary>
    [JsonPropertyName("totalSequence")]
    public int TotalSequence { get; set; }

    /// <summary>
    /// Gets or sets the estimated completion date.
    /// </summary>
    [JsonPropertyName("estimatedDate")]
    public DateTime? EstimatedDate { get; set; }

    /// <summary>
    /// Gets or sets the actual completion date.
    /// </summary>
    [JsonPropertyName("actualDate")]
    public DateTime? ActualDate { get; set; }

    /// <summary>
    /// Gets or sets the started date.
    /// </summary>
    [JsonPropertyName("startedDate")]
    public DateTime? StartedDate { get; set; }

    /// <summary>
    /// Gets or sets the assigned contact ID for this activity.
    /// </summary>
    [JsonPropertyName("contactId")]
    public TKey? ContactId { get; set; }

    /// <summary>
    /// Gets or sets the assigned contact's display name (if available from contact resolver).
    /// Null when the consuming application doesn't resolve contact details.
    /// </summary>
    [JsonPropertyName("contactName")]
    public string? ContactName { get; set; }

    /// <summary>
    /// Gets or sets whether this activity has been completed.
    /// </summary>
    [JsonPropertyName("isComplete")]
    public bool IsComplete { get; set; }

    /// <summary>
    /// Gets or sets whether this is a reminder activity.
    /// </summary>
    [JsonPropertyName("isReminder")]
    public bool IsReminder { get; set; }

    /// <summary>
    /// Gets or sets whether this is a repeating reminder.
    /// </summary>
    [JsonPropertyName("repeatingReminder")]
    public bool RepeatingReminder { get; set; }

    /// <summary>
    /// Gets or sets the hours from a specified date that this activity should be started.
    /// </summary>
    [JsonPropertyName("hoursFrom")]
    public int? HoursFrom { get; set; }

    /// <summary>
    /// Gets or sets the parent activity ID for parent-child relationships.
    /// </summary>
    [JsonPropertyName("parentActivityId")]
    public int? ParentActivityId { get; set; }

    /// <summary>
    /// Gets or sets the status note for this activity.
    /// </summary>
    [JsonPropertyName("statusNote")]
    public string? StatusNote { get; set; }

    /// <summary>
    /// Gets or sets the date this activity is snoozed until.
    /// </summary>
    [JsonPropertyName("snoozedUntil")]
    public DateTime? SnoozedUntil { get; set; }

    /// <summary>
    /// Gets or sets the reason the activity is snoozed.
    /// Not stored in database; always null when reading from DB.
    /// </summary>
    [JsonPropertyName("snoozeReason")]
    public string? SnoozeReason { get; set; }

    /// <summary>
    /// Default constructor for WorkflowActivityDto.
    /// </summary>
    public WorkflowActivityDto() { }

    /// <summary>
    /// Constructor from a WorkflowActivityViewModel instance.
    /// </summary>
    /// <param name="viewModel">The view model to convert.</param>
    /// <exception cref="ArgumentNullException">Thrown if viewModel is null.</exception>
    public WorkflowActivityDto(WorkflowActivityViewModel<TKey> viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel, nameof(viewModel));

        ActivityId = viewModel.IDWorkflowActivity;
        WorkflowId = viewModel.WorkflowID;
        ActivityTemplateId = viewModel.WorkflowActivityTemplateID;
        // A missing title becomes an empty string, so ActivityName is never null in the response.
        ActivityName = viewModel.ActivityTitle ?? string.Empty;
        ActivityCode = viewModel.EmailTemplateTitle;
        // Sequence is converted with an explicit cast to int.
        Sequence = (int)viewModel.Sequence;
        // A missing total is reported as 0, not null.
        TotalSequence = viewModel.TotalSequence ?? 0;
        EstimatedDate = viewModel.EstimatedDate;
        ActualDate = viewModel.CompletedDate;
        StartedDate = viewModel.StartedDate;
        // The key is boxed and then unboxed as TKey. This succeeds only when ContactID's
        // underlying type is exactly TKey; for example, an int contact with TKey as long throws
        // InvalidCastException.
        ContactId = viewModel.ContactID.HasValue ? (TKey?)(object)viewModel.ContactID.Value : null;
        ContactName = null; // ViewModel doesn't include resolved contact names.
        // Completion is derived from CompletedDate having a value, not from a stored flag.
        // ActualDate and IsComplete therefore always agree.
        IsComplete = viewModel.CompletedDate.HasValue;
        IsReminder = viewModel.IsReminder;
        RepeatingReminder = viewModel.RepeatingReminder;
        HoursFrom = viewModel.HoursFrom;
        ParentActivityId = viewModel.ParentWorkflowActivityID;
        StatusNote = viewModel.StatusNote;
        // The snooze date is read from SkippedDate.
        SnoozedUntil = viewModel.SkippedDate;
        SnoozeReason = null; // SnoozeReason is not stored in DB, always null when reading.
    }

    /// <summary>
    /// Constructor from an IWorkflowActivity model instance.
    /// </summary>
    /// <param name="activity">The entity model to convert.</param>
    /// <exception cref="ArgumentNullException">Thrown if activity is null.</exception>
    public WorkflowActivityDto(IWorkflowActivity<TKey> activity)
    {
        ArgumentNullException.ThrowIfNull(activity, nameof(activity));

        ActivityId = activity.IDWorkflowActivity;
        WorkflowId = activity.WorkflowID;
        ActivityTemplateId = activity.WorkflowActivityTemplateID;
        // If the template navigation is not loaded or is null, the name falls back to an empty
        // string instead of throwing.
        ActivityName = activity.WorkflowActivityTemplate?.Title ?? string.Empty;
        ActivityCode = activity.EmailTemplateTitle;
        Sequence = (int)activity.Sequence;
        TotalSequence = activity.TotalSequence ?? 0;
        EstimatedDate = activity.EstimatedDate;
        ActualDate = activity.CompletedDate;
        StartedDate = activity.StartedDate;
        // This uses the same box-then-unbox conversion as the view-model constructor and throws
        // when the stored contact key type differs from TKey.
        ContactId = activity.ContactID.HasValue ? (TKey?)(object)activity.ContactID.Value : null;
        ContactName = null;
        IsComplete = activity.CompletedDate.HasValue;
        IsReminder = activity.IsReminder;
        RepeatingReminder = activity.RepeatingReminder;
        HoursFrom = activity.HoursFrom;
        ParentActivityId = activity.ParentWorkflowActivityID;
        StatusNote = activity.StatusNote;
        SnoozedUntil = activity.SkippedDate;
        SnoozeReason = null;
    }
}
