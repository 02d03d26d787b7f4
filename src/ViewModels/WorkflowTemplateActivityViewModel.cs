/*
 * Describes one activity slot of a workflow template and is the input that
 * WorkflowHelperInMemory.InsertScenario turns into new workflow activities. There,
 * IDWorkflowTemplateActivity is the key of the new-activity dictionary.
 * ParentWorkflowActivityTemplateID, Blocks and Completes are looked up by that key and rewritten
 * as the new temporary activity ids.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// View model of a workflow template activity, exported as a TypeScript interface.
    /// Not persisted via EF.
    /// </summary>
    [NotMapped]
    [TsInterface]
    public class WorkflowTemplateActivityViewModel : IWorkflowTemplateActivity
    {
        public string Description { get; set; }
        public DateTime? EstimatedDate { get; set; }
        public bool ClosingActivity { get; set; }
        public bool IsReminder { get; set; }
        public bool RepeatingReminder { get; set; }

        public string ActivityDescription { get; set; }
        public int? WorkflowActivityTemplateSequence { get; set; }
        public bool BackfillDates { get; set; }
        /// <summary>
        /// Each id listed here must belong to an activity inserted in the same scenario, because
        /// InsertScenario maps it through a dictionary indexer that throws on a missing key.
        /// </summary>
        public List<int> Blocks { get; set; } = new List<int>();
        public List<int> Completes { get; set; } = new List<int>();
        public string EmailTemplateTitle { get; set; }
        public int HoursFrom { get; set; }
        public int IDWorkflowTemplateActivity { get; set; }

        public List<WorkflowTemplateActivityActionViewModel> Actions { get; set; } = new();
        public IWorkflowTemplateActivity ParentActivityLink { get; set; }

        public int? ParentWorkflowActivityTemplateID { get; set; }

        /// <summary>
        /// For a top-level slot this is added to the insert position. For example, with the parent
        /// at Sequence 3 in a sibling insert, slot Sequence 1 becomes 3+1+1 = 5. Slots that have a
        /// parent template keep this value unchanged.
        /// </summary>
        public int Sequence { get; set; }
        public bool SysFlag { get; set; }
        public IWorkflowActivityTemplate WorkflowActivityTemplate { get; set; }
        public int? WorkflowActivityTemplateID { get; set; }
        public IWorkflowTemplate WorkflowTemplate { get; set; }
        public int WorkflowTemplateID { get; set; }
        public string? AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string? ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }
    }
}
