/*
 * Describes a workflow template: its code and description, an optional company, a group system
 * code, recurrence fields, and flags such as BlocksParent, CompletesParent, IsChild,
 * PluginScenario and PausedWhenPluggedIn.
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
	public partial interface IWorkflowTemplate : IAudit
	{

		System.Boolean Active { get; set; }

		System.Boolean BlocksOtherScenarios { get; set; }

		System.Boolean BlocksParent { get; set; }

		System.String Code { get; set; }

		/// <summary>
		/// CompanyID is nullable, so a template need not belong to a company.
		/// </summary>
		System.Int32? CompanyID { get; set; }

		System.Boolean CompletesParent { get; set; }

		System.Boolean DefaultScenario { get; set; }

		System.String Description { get; set; }

		/// <summary>
		/// Freq1 to Freq3 and StartingMonth are free strings, and nothing here limits their values.
		/// </summary>
		System.String Freq1 { get; set; }

		System.String Freq2 { get; set; }

		System.String Freq3 { get; set; }

		[Key]
		System.Int32 IDWorkflowTemplate { get; set; }

		System.Boolean ImposePenalty { get; set; }

		System.Boolean IsChild { get; set; }

		System.Boolean IsRecurring { get; set; }

		System.Boolean PausedWhenPluggedIn { get; set; }

		System.Boolean PluginScenario { get; set; }

		System.String StartingMonth { get; set; }

		[Editable(false)]
		System.Boolean SysFlag { get; set; }

		[ForeignKey("WorkflowGroupSys")]
		ISysCode SysWorkflowGroup { get; set; }

		System.String WorkflowGroupSys { get; set; }
	}
}
