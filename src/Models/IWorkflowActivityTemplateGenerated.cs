/*
 * Describes a reusable activity definition that workflow activities, template activities, role
 * links and valid-parent links point to through WorkflowActivityTemplateID. It holds status and
 * note texts, an activity type code, an optional email template ID, and flags for reminders,
 * closing, clearance and assignment.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Attribute;
using Talrenia.Common.Models;

namespace  Talrenia.Workflow.Models
{
	public partial interface IWorkflowActivityTemplate : IAudit
	{

		System.String ActivityTypeCode { get; set; }

		System.Boolean ClosingActivity { get; set; }

		System.String Description { get; set; }

		System.Int32? EmailTemplateID { get; set; }

		System.String ExternalStatusDescription { get; set; }

		[Key]
		System.Int32 IDWorkflowActivityTemplate { get; set; }

		[Label("Individual Activity")]
		System.Boolean IndividualAssignment { get; set; }

		System.Boolean IsReminder { get; set; }

		System.Boolean IsSuccessfulClearance { get; set; }

		[Label("Member Activity")]
		System.Boolean MemberActivity { get; set; }

		System.String Notes { get; set; }

		System.Boolean RepeatingReminder { get; set; }

		/// <summary>
		/// Sequence is nullable here, unlike the non-nullable Sequence on
		/// IWorkflowTemplateActivity.
		/// </summary>
		System.Int32? Sequence { get; set; }

		System.Boolean StatusActive { get; set; }

		System.String StatusDescription { get; set; }

		/// <summary>
		/// Editable(false) marks SysFlag as not editable for consumers that read data annotations.
		/// </summary>
		[Editable(false)]
		System.Boolean SysFlag { get; set; }

		System.String Title { get; set; }

		System.Boolean TodayOnly { get; set; }
	}
}
