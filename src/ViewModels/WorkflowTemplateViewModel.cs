/*
 * Carries one workflow template, or scenario, definition and implements IWorkflowTemplate with
 * auto-properties only. WorkflowHelperInMemory.InsertScenario reads IsChild, BlocksParent and
 * CompletesParent from it to decide where the new activities go and how they relate to the parent
 * activity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// View model of a workflow template, exported as a TypeScript interface.
    /// Not persisted via EF.
    /// </summary>
    [NotMapped]
    [TsInterface]
    public class WorkflowTemplateViewModel : IWorkflowTemplate
    {
        public string? WorkflowGroupSysDescrption { get; set; }
        public string CompanyName { get; set; }

        public bool Active { get; set; }
        public bool BlocksOtherScenarios { get; set; }
        /// <summary>
        /// In InsertScenario this takes effect only together with IsChild; each new top-level
        /// activity then gets the parent activity's id added to its Blocks.
        /// </summary>
        public bool BlocksParent { get; set; }
        public string? Code { get; set; }
        public int? CompanyID { get; set; }
        /// <summary>
        /// This also needs IsChild; InsertScenario then sets BackfillDates on the parent activity.
        /// </summary>
        public bool CompletesParent { get; set; }
        public bool DefaultScenario { get; set; }
        public string? Description { get; set; }
        public string? Freq1 { get; set; }
        public string? Freq2 { get; set; }
        public string? Freq3 { get; set; }
        public int IDWorkflowTemplate { get; set; }
        public bool ImposePenalty { get; set; }
        /// <summary>
        /// When true, new activities go under the parent, numbered one past the highest sibling
        /// Sequence (siblings at 0 and 2 give 3). When false, they go after the parent, and later
        /// siblings move up by the number of inserted activities.
        /// </summary>
        public bool IsChild { get; set; }
        public bool IsRecurring { get; set; }
        public bool PausedWhenPluggedIn { get; set; }
        public bool PluginScenario { get; set; }
        public string? StartingMonth { get; set; }
        public bool SysFlag { get; set; }
        public List<int> ValidParentActivities { get; set; } = new List<int>();
        public ISysCode? SysWorkflowGroup { get; set; }
        public string? WorkflowGroupSys { get; set; }
        public ICollection<IWorkflowTemplateActivity> WorkflowTemplateActivity { get; set; }
        public string? AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string? ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }
    }
}
