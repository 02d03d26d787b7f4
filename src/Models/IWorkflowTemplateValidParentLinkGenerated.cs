/*
 * Records a pairing of a workflow template with an activity template, joining the two by ID with a
 * navigation property for each.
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
	public partial interface IWorkflowTemplateValidParentLink : IAudit
	{

		[Key]
		System.Int32 IDScenarioTemplateValidParentLink { get; set; }

		[ForeignKey("WorkflowActivityTemplateID")]
		IWorkflowActivityTemplate WorkflowActivityTemplate { get; set; }

		[Label("WorkflowActivit")]
		System.Int32 WorkflowActivityTemplateID { get; set; }

		[ForeignKey("WorkflowTemplateID")]
		IWorkflowTemplate WorkflowTemplate { get; set; }

		/// <summary>
		/// Required marks WorkflowTemplateID as mandatory for validation, though as a non-nullable
		/// int it always holds a value.
		/// </summary>
		[Label]
		[Required]
		System.Int32 WorkflowTemplateID { get; set; }
	}
}
