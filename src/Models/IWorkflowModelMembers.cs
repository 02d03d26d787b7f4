using System.ComponentModel.DataAnnotations;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.Models
{
	// Members that the WorkflowHelper files read and write on the model and that the generated
	// interfaces do not declare.

	public partial interface IWorkflow<TKey>
	{
		/// <summary>
		/// Time zone the workflow's dates are entered in; null means the server's local zone.
		/// </summary>
		System.String TimezoneInfoId { get; set; }

		System.Collections.Generic.IEnumerable<IWorkflowActivity<TKey>> WorkflowActivity { get; }
	}

	public partial interface IWorkflowActivity<TKey>
	{
		System.String CompletedBy { get; set; }

		System.DateTime? AssignedDate { get; set; }

		System.String WorkflowActivityStageTitle { get; set; }

		System.String ActivityStatus { get; set; }
	}

	public partial interface IWorkflowActivityTemplate
	{
		System.Int32? BackfillDays { get; set; }

		System.Int32? BackfillHours { get; set; }

		System.Int32 HoursFrom { get; set; }

		System.String WorkflowActivityStageTitle { get; set; }

		System.Boolean ReadOnly { get; set; }

		System.String Executor { get; set; }
	}

	/// <summary>
	/// A known stage title; an activity takes its template's stage title only when it is listed here.
	/// </summary>
	public partial interface IWorkflowActivityStageTitle : IAudit
	{
		[Key]
		System.String WorkflowActivityStageTitleKey { get; set; }
	}
}
