/*
 * Describes a running workflow tied to a record, created from a workflow template and tracked by a
 * status code, dates, pause state and current activity. RecordID uses TKey, which is why this
 * interface and every type that refers to it are generic.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Reinforced.Typings.Attributes;
using Talrenia.Common.Attribute;
using Talrenia.Common.Models;

namespace  Talrenia.Workflow.Models
{
	public partial interface IWorkflow<TKey> : IAudit
		where TKey : struct, IEquatable<TKey>
	{

		System.Boolean BlocksOtherScenarios { get; set; }

		System.DateTime? CompletedDate { get; set; }

		System.String Description { get; set; }

		[Key]
		System.Int32 IDWorkflow { get; set; }

		System.Boolean Paused { get; set; }

		System.DateTime? PausedDate { get; set; }

		/// <summary>
		/// RecordID is the only property typed directly as TKey in these models.
		/// </summary>
		TKey RecordID { get; set; }

		System.Boolean Regenerated { get; set; }

		System.DateTime? StartDate { get; set; }

		[ForeignKey("WorkflowStatusSys")]
		ISysCode SysWorkflowStatus { get; set; }

		System.String TableName { get; set; }

		System.String WorkflowStatusSys { get; set; }

		[ForeignKey("WorkflowTemplateID")]
		IWorkflowTemplate WorkflowTemplate { get; set; }

		[Label("Scenario Template")]
		System.Int32 WorkflowTemplateID { get; set; }

		/// <summary>
		/// Both current-activity IDs have no ForeignKey navigation, so they are plain nullable
		/// values here.
		/// </summary>
		System.Int32? CurrentWorkflowActivityID { get; set; }

		System.Int32? CurrentWorkflowActivityTemplateID { get; set; }
	}
}
