/*
 * Declares a row that links one workflow activity to another activity that it completes, holding
 * both activity IDs and a navigation property for each.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Attribute;
using Talrenia.Common.Models;

namespace  Talrenia.Workflow.Models
{
	public partial interface IWorkflowActivityCompletionLink<TKey> : IAudit
		where TKey : struct, IEquatable<TKey>
	{

		/// <summary>
		/// ForeignKey ties this navigation to CompletesWorkflowActivityID and the one below to
		/// WorkflowActivityID, which keeps the two links to the same entity type separate.
		/// </summary>
		[ForeignKey("CompletesWorkflowActivityID")]
		IWorkflowActivity<TKey> CompletesWorkflowActivity { get; set; }

		[Label("CompletesWorkflowActivit")]
		[Key]
		System.Int32 CompletesWorkflowActivityID { get; set; }

		System.Int32 IDWorkflowActivityCompletionLink { get; set; }

		[ForeignKey("WorkflowActivityID")]
		IWorkflowActivity<TKey> WorkflowActivity { get; set; }

		[Label("WorkflowActivit")]
		System.Int32 WorkflowActivityID { get; set; }
	}
}
