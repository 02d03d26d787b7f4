/*
 * Holds one workflow activity template for display and editing: its type, roles, email template,
 * reminder flags and timing fields. It implements IWorkflowActivityTemplate with plain
 * auto-properties and has no behaviour. Unlike the workflow and activity view models, none of its
 * members carries JsonIgnore, so the WorkflowTemplateActivity collection is serialized along with
 * the scalar fields.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// View model of a workflow activity template, exported as a TypeScript interface.
    /// Not persisted via EF.
    /// </summary>
    [NotMapped]
    [TsInterface]
    public class WorkflowActivityTemplateViewModel : IWorkflowActivityTemplate
    {
        public string EmailTemplateTitle { get; set; }

        /// <summary>
        /// These two plain strings are held apart from the two role link lists below, and this
        /// class does not keep them in step. Code that edits one form must update the other itself.
        /// </summary>
        public string existingResponsibleRoles { get; set; }
        public string existingSupervisingRoles { get; set; }

        public string ActivityTypeCode { get; set; }
        public bool ClosingActivity { get; set; }
        /// <summary>
        /// Both role link lists start empty rather than null, so callers can add to them on a new
        /// instance without a null check.
        /// </summary>
        public List<string> WorkflowActivityTemplateResponsibleRoleLinks { get; set; } = new List<string>();
        public List<string> WorkflowActivityTemplateSupervisingRoleLinks { get; set; } = new List<string>();
        public ICode? CodeActivityType { get; set; }
        public string Description { get; set; }
        public int? EmailTemplateID { get; set; }
        public string? ExternalStatusDescription { get; set; }
        public int IDWorkflowActivityTemplate { get; set; }
        public bool IndividualAssignment { get; set; }
        public bool IsReminder { get; set; }
        public bool IsSuccessfulClearance { get; set; }
        public bool MemberActivity { get; set; }
        public string Notes { get; set; }
        public bool RepeatingReminder { get; set; }
        public int? Sequence { get; set; }
        public bool StatusActive { get; set; }
        public string? StatusDescription { get; set; }
        public bool SysFlag { get; set; }
        public string Title { get; set; }
        public bool TodayOnly { get; set; }
        public ICollection<IWorkflowTemplateActivity> WorkflowTemplateActivity { get; set; }
        public string? AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string? ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }
        public int? BackfillDays { get; set; }
        public int? BackfillHours { get; set; }
        public int HoursFrom { get; set; }
        public string? WorkflowActivityStageTitle { get; set; }
        public bool ReadOnly { get; set; }
        public string? Executor { get; set; }
    }
}
