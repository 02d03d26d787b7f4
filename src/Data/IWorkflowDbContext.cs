/*
 * Exposes one set for each workflow entity, so callers reach running workflows, their activities
 * and links, and the templates behind them through one disposable context. Only the runtime sets
 * carry TKey; the template, role-link, stage-title and action sets are the same for every key
 * type.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.Models;

namespace Talrenia.Workflow.Data
{

	/// <summary>
	/// TKey is the type of each workflow's RecordID, and the struct and IEquatable constraints
	/// repeat those on every keyed model interface, so these sets can be typed with the same TKey.
	/// </summary>
	public interface IWorkflowDbContext<TKey> : IDbContext, IDisposable
		where TKey : struct, IEquatable<TKey>
	{

		GenericDbSet<IWorkflow<TKey>> Workflow { get; }

		GenericDbSet<IWorkflowActivity<TKey>> WorkflowActivity { get; }

		GenericDbSet<IWorkflowActivityBlockingLink<TKey>> WorkflowActivityBlockingLink { get; }

		GenericDbSet<IWorkflowActivityCompletionLink<TKey>> WorkflowActivityCompletionLink { get; }

		GenericDbSet<IWorkflowActivityTemplate> WorkflowActivityTemplate { get; }

		GenericDbSet<IWorkflowActivityTemplateRoleLink> WorkflowActivityTemplateRoleLink { get; }

		GenericDbSet<IWorkflowTemplate> WorkflowTemplate { get; }

		GenericDbSet<IWorkflowActivityStageTitle> WorkflowActivityStageTitle { get; }

		GenericDbSet<IWorkflowTemplateActivity> WorkflowTemplateActivity { get; }

		GenericDbSet<IWorkflowTemplateActivityAction> WorkflowTemplateActivityAction { get; }

		GenericDbSet<IWorkflowTemplateValidParentLink> WorkflowTemplateValidParentLink { get; }

		GenericDbSet<IWorkflowTemplateWorkflowTemplateActivityBlockingLink> WorkflowTemplateWorkflowTemplateActivityBlockingLink { get; }

		GenericDbSet<IWorkflowTemplateWorkflowTemplateActivityCompletionLink> WorkflowTemplateWorkflowTemplateActivityCompletionLink { get; }
	}

}
