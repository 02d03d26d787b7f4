/*
 * Links two template activities: WorkflowTemplateActivityID names one step and
 * BlocksWorkflowTemplateActivityID names the step it blocks, each with its own navigation
 * property.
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
	public partial interface IWorkflowTemplateWorkflowTemplateActivityBlockingLink : IAudit
	{

		/// <summary>
		/// Both navigations target IWorkflowTemplateActivity, so each ForeignKey names the ID
		/// property that backs it and keeps the two relationships apart.
		/// </summary>
		[ForeignKey("BlocksWorkflowTemplateActivityID")]
		IWorkflowTemplateActivity BlocksWorkflowTemplateActivityLink { get; set; }

		[Label("BlocksWorkflowTemplateActivit")]
		[Key]
		System.Int32 BlocksWorkflowTemplateActivityID { get; set; }

		System.Int32 IDWorkflowTemplateWorkflowTemplateActivityBlockingLink { get; set; }

		[Label("WorkflowTemplateActivit")]
		[Key]
		System.Int32 WorkflowTemplateActivityID { get; set; }

		[ForeignKey("WorkflowTemplateActivityID")]
		IWorkflowTemplateActivity WorkflowTemplateActivity { get; set; }
	}
}
