/*
 * Describes one step placed in a workflow template, pointing to its template, an optional activity
 * template and an optional parent step. Fields such as HoursFrom, BackfillDates and
 * EmailTemplateTitle share names with IWorkflowActivity.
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
	public partial interface IWorkflowTemplateActivity : IAudit
	{

		System.Boolean BackfillDates { get; set; }

		System.String EmailTemplateTitle { get; set; }

		System.Int32 HoursFrom { get; set; }

		[Key]
		System.Int32 IDWorkflowTemplateActivity { get; set; }

		/// <summary>
		/// ParentActivityLink refers back to this same interface, so template activities can form a
		/// tree through ParentWorkflowActivityTemplateID, and null means the step has no parent.
		/// </summary>
		[ForeignKey("ParentWorkflowActivityTemplateID")]
		IWorkflowTemplateActivity ParentActivityLink { get; set; }

		System.Int32? ParentWorkflowActivityTemplateID { get; set; }

		System.Int32 Sequence { get; set; }

		[Editable(false)]
		System.Boolean SysFlag { get; set; }

		[ForeignKey("WorkflowActivityTemplateID")]
		IWorkflowActivityTemplate WorkflowActivityTemplate { get; set; }

		[Label("WorkflowActivit")]
		System.Int32? WorkflowActivityTemplateID { get; set; }

		[ForeignKey("WorkflowTemplateID")]
		IWorkflowTemplate WorkflowTemplate { get; set; }

		[Label("Workflow Template")]
		System.Int32 WorkflowTemplateID { get; set; }
	}
}
