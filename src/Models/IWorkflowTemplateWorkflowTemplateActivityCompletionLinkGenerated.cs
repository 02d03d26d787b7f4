/*
 * Links one template activity to another that it completes, each given by ID and by its own
 * navigation property.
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
	public partial interface IWorkflowTemplateWorkflowTemplateActivityCompletionLink : IAudit
	{

		/// <summary>
		/// Both ID fields are not nullable, so every link row names two template activities.
		/// </summary>
		[Label("Activity to Complete")]
		System.Int32 CompletesWorkflowTemplateActivityID { get; set; }

		System.Int32 IDWorkflowTemplateWorkflowTemplateActivityCompletionLink { get; set; }

		[Label("Workflow Template Activity")]
		[ForeignKey("WorkflowTemplateActivityID")]
		IWorkflowTemplateActivity WorkflowTemplateActivity { get; set; }

		/// <summary>
		/// WorkflowTemplateActivity1 is the navigation for CompletesWorkflowTemplateActivityID, and
		/// its ForeignKey attribute, not its name, decides which ID it follows.
		/// </summary>
		[ForeignKey("CompletesWorkflowTemplateActivityID")]
		IWorkflowTemplateActivity WorkflowTemplateActivity1 { get; set; }

		[Label("Workflow Template Activit")]
		System.Int32 WorkflowTemplateActivityID { get; set; }
	}
}
