using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.ViewModels
{
    /// <summary>
    /// View model of an action attached to a workflow template activity, exported as a
    /// TypeScript interface. Not persisted via EF.
    /// </summary>
    [NotMapped]
    [TsInterface]
    public class WorkflowTemplateActivityActionViewModel : IWorkflowTemplateActivityAction
    {
        public string DisplayName { get; set; }
        public bool HasSettings { get; set; }
        public int IDWorkflowTemplateActivityAction { get; set; }
        /// <summary>
        /// OptionsJson is kept as raw JSON text.
        /// </summary>
        public string? OptionsJson { get; set; }
        public int Sequence { get; set; }
        /// <summary>
        /// Type name as a string, read by the code that resolves the action's type.
        /// </summary>
        public string TypeFullName { get; set; }
        /// <summary>
        /// Not JSON-ignored, so serializing an action writes out its template activity when set.
        /// </summary>
        public IWorkflowTemplateActivity WorkflowTemplateActivity { get; set; }
        public int? WorkflowTemplateActivityID { get; set; }
        public string? AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string? ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }
    }
}
