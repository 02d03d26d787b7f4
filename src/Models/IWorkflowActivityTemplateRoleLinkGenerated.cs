/*
 * Links an activity template to a role, where the role type is a system code joined through
 * ActivityRoleTypeSys and GroupId is a plain string with no foreign key.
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
	public partial interface IWorkflowActivityTemplateRoleLink : IAudit
	{

		System.String ActivityRoleTypeSys { get; set; }

		System.String GroupId { get; set; }

		[Key]
		System.Int32 IDWorkflowActivityTemplateRoleLink { get; set; }

		[ForeignKey("ActivityRoleTypeSys")]
		ISysCode SysActivityRoleType { get; set; }

		/// <summary>
		/// WorkflowActivityTemplateID is not nullable, so every role link needs a template.
		/// </summary>
		[ForeignKey("WorkflowActivityTemplateID")]
		IWorkflowActivityTemplate WorkflowActivityTemplate { get; set; }

		[Label("WorkflowActivit")]
		System.Int32 WorkflowActivityTemplateID { get; set; }
	}
}
