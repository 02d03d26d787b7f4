/*
 * Describes one activity inside a running workflow: its dates, notes and ordering, and its links
 * to its workflow, its activity template, an optional parent activity and an optional plugged-in
 * workflow template. Fields such as BackfillDates, HoursFrom, EmailTemplateTitle, IsReminder and
 * RepeatingReminder share names with fields on IWorkflowTemplateActivity or
 * IWorkflowActivityTemplate.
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
	public partial interface IWorkflowActivity<TKey> : IAudit
		where TKey : struct, IEquatable<TKey>
	{

		System.Boolean BackfillDates { get; set; }

		System.DateTime? CompletedDate { get; set; }

		System.Int32? ContactID { get; set; }

		System.String EmailTemplateTitle { get; set; }

		System.DateTime? EstimatedDate { get; set; }

		System.Int32 HoursFrom { get; set; }

		[Key]
		System.Int32 IDWorkflowActivity { get; set; }

		System.String InternalStatusNote { get; set; }

		System.Boolean IsReminder { get; set; }

		/// <summary>
		/// ParentWorkflowActivityID is nullable, so an activity may have no parent, and this
		/// navigation is resolved through that ID.
		/// </summary>
		[ForeignKey("ParentWorkflowActivityID")]
		IWorkflowActivity<TKey> ParentWorkflowActivity { get; set; }

		System.Int32? ParentWorkflowActivityID { get; set; }

		[ForeignKey("PluginWorkflowTemplateID")]
		IWorkflowTemplate PluginWorkflowTemplate { get; set; }

		System.Int32? PluginWorkflowTemplateID { get; set; }

		System.Boolean RepeatingReminder { get; set; }

		System.Boolean ClosingActivity { get; set; }

		/// <summary>
		/// Sequence is a decimal here while template sequences are integers, so values between
		/// whole numbers can be stored, such as 2.5 between 2 and 3.
		/// </summary>
		System.Decimal Sequence { get; set; }

		System.DateTime? SkippedDate { get; set; }

		System.Int32? SourceRecordID { get; set; }

		System.String SourceTableName { get; set; }

		System.DateTime? StartedDate { get; set; }

		System.String StatusNote { get; set; }

		System.Int32? TotalSequence { get; set; }

		/// <summary>
		/// WorkflowID is not nullable, so every activity must belong to a workflow.
		/// </summary>
		[ForeignKey("WorkflowID")]
		IWorkflow<TKey> Workflow { get; set; }

		[ForeignKey("WorkflowActivityTemplateID")]
		IWorkflowActivityTemplate WorkflowActivityTemplate { get; set; }

		[Label("WorkflowActivit")]
		System.Int32 WorkflowActivityTemplateID { get; set; }

		System.Int32 WorkflowID { get; set; }
	}
}
