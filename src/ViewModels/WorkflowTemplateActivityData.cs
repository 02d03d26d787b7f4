using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// Reminder/closing/block/completes metadata of one template activity, used when a
    /// scenario is inserted via <see cref="WorkflowHelperInMemory{TKey}"/>.
    /// </summary>
    public class WorkflowTemplateActivityData
    {
        /// <summary>
        /// Initialised with null! and expected to be set by the creator; InsertScenario always
        /// fills it.
        /// </summary>
        public IWorkflowTemplateActivity WorkflowTemplateActivity { get; set; } = null!;

        public bool RepeatingReminder { get; set; }
        public bool IsReminder { get; set; }
        public bool ClosingActivity { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// Activity template IDs listed as blocked by this one.
        /// </summary>
        public List<int> Blocks { get; set; } = new();

        /// <summary>
        /// Activity template IDs listed as completed by this one.
        /// </summary>
        public List<int> Completes { get; set; } = new();
    }
}
