/*
 * Carries one workflow instance between server and client as a plain property bag implementing
 * IWorkflow<TKey>, with no logic of its own. The navigation members (ActivityInstanceLink,
 * SysWorkflowStatus, WorkflowActivity, WorkflowTemplate) carry JsonIgnore, so serialized JSON
 * keeps only scalar fields and keys such as WorkflowTemplateID. These members have no initializer,
 * so after a trip through JSON they are null until server code fills them again.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// View model of a workflow instance, exported as a TypeScript interface.
    /// Not persisted via EF.
    /// </summary>
    [NotMapped]
    [TsInterface]
    public class WorkFlowViewModel<TKey> : IWorkflow<TKey>
    where TKey : struct, IEquatable<TKey>
    {
        public string WorkFlowTemplateTitle { get; set; }
        public bool isRecurring { get; set; }
        public string? WorkflowGroupSys { get; set; }

        public string? ActivityInstanceLinkData { get; set; }

        /// <summary>
        /// Kept out of JSON; ActivityInstanceLinkData is a separate string property, and nothing in
        /// this class converts between the two.
        /// </summary>
        [JsonIgnore]
        public List<WorkflowActivityViewModel<TKey>> ActivityInstanceLink { get; set; }

        public bool BlocksOtherScenarios { get; set; }
        public DateTime? CompletedDate { get; set; }
        public string? Description { get; set; }
        public int IDWorkflow { get; set; }
        public bool Paused { get; set; }
        public DateTime? PausedDate { get; set; }
        public TKey RecordID { get; set; }
        public bool Regenerated { get; set; }
        public DateTime? StartDate { get; set; }

        [JsonIgnore]
        public ISysCode? SysWorkflowStatus { get; set; }
        public string? TableName { get; set; }

        [JsonIgnore]
        public ICollection<IWorkflowActivity<TKey>> WorkflowActivity { get; set; }
        /// <summary>
        /// Explicit implementation for IWorkflow&lt;TKey&gt;, which asks for an IEnumerable; it
        /// returns the same collection object, so it is null until WorkflowActivity is set.
        /// </summary>
        IEnumerable<IWorkflowActivity<TKey>> IWorkflow<TKey>.WorkflowActivity => WorkflowActivity;
        public string? TimezoneInfoId { get; set; }
        public string? WorkflowStatusSys { get; set; }

        [JsonIgnore]
        public IWorkflowTemplate WorkflowTemplate { get; set; }
        public int WorkflowTemplateID { get; set; }
        public string? AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string? ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }

        public int? CurrentWorkflowActivityID { get; set; }
        public int? CurrentWorkflowActivityTemplateID { get; set; }
        public bool EnableWorkflowControls { get; set; }
    }
}
