using System;

namespace Talrenia.Workflow.Models
{
	/// <summary>
	/// The members of a running workflow that do not depend on the record key type.
	/// </summary>
	public partial interface IWorkflow
	{
		System.Int32 IDWorkflow { get; set; }

		System.Int32 WorkflowTemplateID { get; set; }
	}

	public partial interface IWorkflow<TKey> : IWorkflow
	{
	}

	/// <summary>
	/// The members of a workflow activity that do not depend on the record key type, for code that
	/// handles activities of any key (current activity selection, blocking of parents).
	/// </summary>
	public partial interface IWorkflowActivity
	{
		System.Int32 IDWorkflowActivity { get; set; }

		System.DateTime? CompletedDate { get; set; }

		System.Int32? ParentWorkflowActivityID { get; set; }

		System.Int32? PluginWorkflowTemplateID { get; set; }

		System.Int32? TotalSequence { get; set; }
	}

	public partial interface IWorkflowActivity<TKey> : IWorkflowActivity
	{
	}
}
