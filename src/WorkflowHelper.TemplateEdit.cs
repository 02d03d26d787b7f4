/*
 * Lists one workflow template's activity links for editing by joining the template, its link rows
 * and the activity templates they point to, then projecting each row into a view model. Each row's
 * Completes and Blocks lists come from nested selects on the completion and blocking link tables.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;
using Talrenia.Workflow.Data;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Returns an empty array when no template has this ID or it has no linked activities,
        /// because the inner joins drop unmatched rows.
        /// </summary>
        public async Task<WorkflowTemplateActivityViewModel[]> ListTemplateEdit(int IDWorkflowTemplate)
        {
            // Inner joins also omit any link whose activity template row is missing. Rows are
            // ordered by the link's Sequence, not the activity template's Sequence, which is
            // returned separately as WorkflowActivityTemplateSequence.
            return await (from s in db.WorkflowTemplate join l in db.WorkflowTemplateActivity on s.IDWorkflowTemplate equals l.WorkflowTemplateID join a in db.WorkflowActivityTemplate on l.WorkflowActivityTemplateID equals a.IDWorkflowActivityTemplate where s.IDWorkflowTemplate == IDWorkflowTemplate orderby l.Sequence select new WorkflowTemplateActivityViewModel
            {
                // Completes and Blocks are matched on the link's IDWorkflowTemplateActivity, not
                // on WorkflowActivityTemplateID.
                WorkflowActivityTemplateID = l.WorkflowActivityTemplateID,
                BackfillDates = l.BackfillDates,
                ClosingActivity = a.ClosingActivity,
                Description = a.Description,
                IDWorkflowTemplateActivity = l.IDWorkflowTemplateActivity,
                WorkflowTemplateID = l.WorkflowTemplateID,
                ParentWorkflowActivityTemplateID = l.ParentWorkflowActivityTemplateID,
                Sequence = l.Sequence,
                Completes = (from b in db.WorkflowActivityCompletionLink where b.WorkflowActivityID == l.IDWorkflowTemplateActivity select b.CompletesWorkflowActivityID).ToList(),
                Blocks = (from b in db.WorkflowActivityBlockingLink where b.WorkflowActivityID == l.IDWorkflowTemplateActivity select b.BlocksWorkflowActivityID).ToList(),
                IsReminder = a.IsReminder,
                RepeatingReminder = a.RepeatingReminder,
                WorkflowActivityTemplateSequence = a.Sequence
            }).ToArrayAsync();
        }
    }
}
