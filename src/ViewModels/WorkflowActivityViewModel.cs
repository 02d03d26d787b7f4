using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// View model of a workflow activity, exported as a TypeScript interface. Navigation
    /// properties are left out of JSON.
    /// </summary>
    [NotMapped]
    [TsInterface]
    public class WorkflowActivityViewModel<TKey> : IWorkflowActivity<TKey>
    where TKey : struct, IEquatable<TKey>
    {
        public string ActivityTitle { get; set; }
        public string? Description { get; set; }
        public bool ClosingActivity { get; set; }
        public bool TodayOnly { get; set; }
        public DateTime? SkippedDate { get; set; }
        /// <summary>
        /// When true, a set SkippedDate no longer keeps the activity out of current-activity
        /// selection.
        /// </summary>
        public bool SkippedDateDisabled { get; set; }

        /// <summary>
        /// An activity takes part in the schedule (current-activity selection) while it is open.
        /// </summary>
        public bool ActivateSchedule() => CompletedDate == null;
        public int? WorkflowActivityTemplateSequence { get; set; }

        /// <summary>
        /// Blocks and Completes start empty, so serialized activities always carry arrays.
        /// </summary>
        public List<int> Blocks { get; set; } = new List<int>();

        public List<int> Completes { get; set; } = new List<int>();

        public bool BackfillDates { get; set; }
        public DateTime? CompletedDate { get; set; }
        public string? CompletedBy { get; set; }
        public int? ContactID { get; set; }
        public DateTime? AssignedDate { get; set; }

        public string? EmailTemplateTitle { get; set; }

        public DateTime? EstimatedDate { get; set; }
        public int HoursFrom { get; set; }
        public int IDWorkflowActivity { get; set; }
        public string? InternalStatusNote { get; set; }
        public bool IsReminder { get; set; }

        /// <summary>
        /// Navigation properties are JSON-ignored to keep cycles out of the output;
        /// ParentWorkflowActivityID and the other ID columns carry the links instead.
        /// </summary>
        [JsonIgnore]
        public IWorkflowActivity<TKey>? ParentWorkflowActivity { get; set; }
        public int? ParentWorkflowActivityID { get; set; }

        /// <summary>
        /// A non-null plugin template makes this activity the current one ahead of every other
        /// rule.
        /// </summary>
        [JsonIgnore]
        public IWorkflowTemplate? PluginWorkflowTemplate { get; set; }
        public int? PluginWorkflowTemplateID { get; set; }
        public bool RepeatingReminder { get; set; }
        /// <summary>
        /// Sequence is decimal, unlike the integer TotalSequence, which UpdateTotalSequence
        /// recalculates.
        /// </summary>
        public decimal Sequence { get; set; }
        public int? SourceRecordID { get; set; }
        public string? SourceTableName { get; set; }
        public DateTime? StartedDate { get; set; }
        public string? StatusNote { get; set; }
        public int? TotalSequence { get; set; }

        [JsonIgnore]
        public IWorkflow<TKey>? Workflow { get; set; }

        [JsonIgnore]
        public IWorkflowActivityTemplate? WorkflowActivityTemplate { get; set; }
        public int WorkflowActivityTemplateID { get; set; }
        public int WorkflowID { get; set; }
        public string? AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string? ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }
        public string? WorkflowActivityStageTitle { get; set; }
        public string? ActivityStatus { get; set; }

        /// <summary>
        /// Stage title the grid is sorted by first.
        /// </summary>
        public string? WorkflowActivityStageTitleTitle { get; set; }

        public bool IsCompleted => CompletedDate != null;
        public bool IsSkipped => SkippedDate != null;
        public bool IsStarted => StartedDate != null;
        public string Status => IsSkipped ? "Skipped" : IsCompleted ? "Completed" : IsStarted ? "Started" : "Not Started";

        /// <summary>
        /// The skipped date as the grid binds it; posting the grid back saves it as SkippedDate.
        /// </summary>
        public DateTime? SkippedDateBinding { get => SkippedDate; set => SkippedDate = value; }

        /// <summary>
        /// Position in the loaded grid, set by <see cref="CreateOrderBy"/>.
        /// </summary>
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Depth below the top level, set by <see cref="SetIndentLevel"/>.
        /// </summary>
        public int IndentLevel { get; set; }

        private WorkflowActivityViewModel<TKey>? parent;

        /// <summary>
        /// The parent row in the same grid; setting it also lists this row among the parent's children.
        /// </summary>
        [JsonIgnore]
        public WorkflowActivityViewModel<TKey>? Parent
        {
            get => parent;
            set
            {
                parent?.ChildrenActivities.Remove(this);
                parent = value;
                parent?.ChildrenActivities.Add(this);
            }
        }

        [JsonIgnore]
        public List<WorkflowActivityViewModel<TKey>> ChildrenActivities { get; } = new();

        public static void CreateOrderBy(List<WorkflowActivityViewModel<TKey>> activities)
        {
            for (int i = 0; i < activities.Count; i++)
                activities[i].DisplayOrder = i;
        }

        public static void SetIndentLevel(List<WorkflowActivityViewModel<TKey>> activities)
        {
            foreach (var activity in activities)
            {
                activity.IndentLevel = 0;
                for (var p = activity.Parent; p != null && p != activity; p = p.Parent)
                    activity.IndentLevel++;
            }
        }
    }
}
