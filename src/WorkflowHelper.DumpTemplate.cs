/*
 * Reads one workflow template's activities in a single database query, joining the template to its
 * activity links and their activity templates, ordered by each link's Sequence, and adds the IDs
 * each activity completes and blocks.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Common;
using Talrenia.Common.Models;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
{
  /// <summary>
  /// An unknown template ID yields an empty array, and since these joins are inner joins, a link
  /// whose activity template is missing is dropped.
  /// </summary>
  public async Task<WorkflowTemplateActivityData[]> DumpTemplateActivities (int IDWorkflowTemplate) => await
    (
      from s
      in db.WorkflowTemplate
      join l
      in db.WorkflowTemplateActivity
      on s.IDWorkflowTemplate equals l.WorkflowTemplateID
      join a
      in db.WorkflowActivityTemplate
      on l.WorkflowActivityTemplateID equals a.IDWorkflowActivityTemplate
      where s.IDWorkflowTemplate == IDWorkflowTemplate
      orderby l.Sequence
      select new WorkflowTemplateActivityData
      {
        // Completes and Blocks are matched on the link's own IDWorkflowTemplateActivity, not the
        // activity template's ID, so an activity with no such links gets empty lists.
        ClosingActivity = a.ClosingActivity,
        Description = a.Description,
        IsReminder = a.IsReminder,
        RepeatingReminder = a.RepeatingReminder,
        WorkflowTemplateActivity = l,
        Completes =
        (
          from b
          in db.WorkflowActivityCompletionLink
          where b.WorkflowActivityID == l.IDWorkflowTemplateActivity
          select b.CompletesWorkflowActivityID
        ).ToList(),
        Blocks =
        (
          from b
          in db.WorkflowActivityBlockingLink
          where b.WorkflowActivityID == l.IDWorkflowTemplateActivity
          select b.BlocksWorkflowActivityID
        ).ToList(),
      }
    ).ToArrayAsync();
}
