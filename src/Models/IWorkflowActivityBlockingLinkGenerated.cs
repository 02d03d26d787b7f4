/*
 * Declares a row that links one workflow activity to another activity that it blocks, holding both
 * activity IDs and a navigation property for each.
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
	public partial interface IWorkflowActivityBlockingLink<TKey> : IAudit
		where TKey : struct, IEquatable<TKey>
	{

		/// <summary>
		/// Both navigations target IWorkflowActivity, so each ForeignKey attribute names the ID
		/// property that backs it; without them the two relationships to the same type could not be
		/// told apart.
		/// </summary>
		[ForeignKey("BlocksWorkflowActivityID")]
		IWorkflowActivity<TKey> BlocksActivityInstanceLink { get; set; }

		[Label("BlocksWorkflowActivit")]
		[Key]
		System.Int32 BlocksWorkflowActivityID { get; set; }

		System.Int32 IDWorkflowActivityBlockingLink { get; set; }

		[Label("WorkflowActivit")]
		System.Int32 WorkflowActivityID { get; set; }

		[ForeignKey("WorkflowActivityID")]
		IWorkflowActivity<TKey> WorkflowActivityLink { get; set; }
	}
}
