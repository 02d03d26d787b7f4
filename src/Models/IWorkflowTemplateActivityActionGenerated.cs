/*
 * Describes an ordered action on a template activity, held as a TypeFullName string with
 * OptionsJson text.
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
	public partial interface IWorkflowTemplateActivityAction : IAudit
	{

		[Key]
		System.Int32 IDWorkflowTemplateActivityAction { get; set; }

		System.String OptionsJson { get; set; }

		System.Int32 Sequence { get; set; }

		System.String TypeFullName{ get; set; }

		[ForeignKey("WorkflowTemplateActivityID")]
		IWorkflowTemplateActivity WorkflowTemplateActivity { get; set; }

		/// <summary>
		/// WorkflowTemplateActivityID is nullable, so an action need not be tied to a template
		/// activity.
		/// </summary>
		System.Int32? WorkflowTemplateActivityID { get; set; }
	}
}
