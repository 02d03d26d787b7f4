/*
 * Holds per-call state in small scope objects: one stamps plugged-in activities with a plugin
 * template ID, one picks open activities by total sequence, and others carry IDs, an activity or a
 * workflow.
 */
using System;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;
namespace Talrenia.Workflow;
public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
	where TKey : struct, IEquatable<TKey>
{
	private sealed class PluginTemplateScope
	{
		public IWorkflowTemplate pluginWorkflowTemplate;
		/// <summary>
		/// Sets the ID on the entry's value object itself, so the view model held by the dictionary
		/// sees the change.
		/// </summary>
		internal void AssignPluginTemplate(KeyValuePair<int, WorkflowActivityViewModel<TKey>> pluggedInActivity)
		{
			pluggedInActivity.Value.PluginWorkflowTemplateID = pluginWorkflowTemplate.IDWorkflowTemplate;
		}
	}
	private sealed class RecalculationScope
	{
		public int recalculationStartWorkflowActivityID;
	}
	private sealed class PendingActivityScope
	{
		public int workflowID;
		public int? afterTotalSequenceNumber;
		public bool includeStartingActivity;
		/// <summary>
		/// Passes only open activities whose TotalSequence exceeds afterTotalSequenceNumber, or
		/// equals it when includeStartingActivity is set; with afterTotalSequenceNumber 5, sequence
		/// 5 passes only with the flag, and 6 passes either way.
		/// </summary>
		internal bool IsPendingAfterSequence((IWorkflowTemplateActivity WorkflowTemplateActivity, IWorkflowActivity<TKey> WorkflowActivity, IWorkflowActivityTemplate WorkflowActivityTemplate) x)
		{
			// A null on either side fails the comparison instead of counting as zero.
			bool isAfter = includeStartingActivity
				? x.WorkflowActivity.TotalSequence >= afterTotalSequenceNumber
				: x.WorkflowActivity.TotalSequence > afterTotalSequenceNumber;
			if (isAfter)
			{
				return !x.WorkflowActivity.CompletedDate.HasValue;
			}
			return false;
		}
	}
	private sealed class CompletedActivityScope
	{
		public int completedActivityID;
		public IWorkflowActivity<TKey> completedActivity;
		public IWorkflow<TKey> workflowInstance;
	}
}
