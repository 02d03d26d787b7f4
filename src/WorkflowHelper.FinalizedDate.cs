/*
 * Advances and rewinds the date stamps on a workflow's activities. UpdateFinalizedDate walks
 * activities in Sequence order. It completes unfinished, unskipped steps before the given one,
 * completes that step and starts the next. ResetFinalizedDate walks backwards by TotalSequence,
 * clearing dates until it meets the chosen template. Both proceed only when AllowsActivityUpdates
 * accepts the loaded Workflow, and neither saves here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Updates CompletedDate and StartedDate based on Sequence (Avanzar Actividad)
        /// </summary>
        public async Task UpdateFinalizedDate(IWorkflowActivity<TKey> WorkflowActivity)
        {
            var workflow = await db.Workflow.FirstOrDefaultAsync(w =>
                w.IDWorkflow == WorkflowActivity.WorkflowID
            );

            // A missing workflow, or one that disallows updates, leaves every activity untouched.
            if (workflow != null && AllowsActivityUpdates(workflow))
            {
                var wfActivities = await db
                    .WorkflowActivity.Where(a => a.WorkflowID == WorkflowActivity.WorkflowID)
                    .OrderBy(a => a.Sequence)
                    .ToListAsync();

                // The step is matched by Sequence; if none matches, nothing is stamped.
                var currentActivity = wfActivities
                    .Where(w => w.Sequence == WorkflowActivity.Sequence)
                    .FirstOrDefault();

                if (currentActivity != null)
                {
                    var isDone = false;
                    // Example with Sequences 1, 2 (skipped), 3, 4, advancing 3: step 1 is
                    // completed and step 2 gets a StartedDate. Step 2 is not completed, step 3 is
                    // completed, then step 4 is started.
                    for (var i = 0; i < wfActivities.Count(); i++)
                    {
                        var wftemp = wfActivities[i];
                        if (!isDone)
                        {
                            if (wftemp.Sequence < WorkflowActivity.Sequence)
                            {
                                if (!wftemp.CompletedDate.HasValue)
                                {
                                    if (!wftemp.SkippedDate.HasValue)
                                    {
                                        wftemp.CompletedDate = DateTime.Now;

                                        if (wfActivities[i + 1] != null)
                                        {
                                            wfActivities[i + 1].StartedDate = DateTime.Now;
                                        }
                                    }
                                }
                            }

                            if (wftemp.IDWorkflowActivity == currentActivity.IDWorkflowActivity)
                            {
                                wftemp.CompletedDate = DateTime.Now;
                                isDone = true;
                            }
                        }
                        else
                        {
                            // Only the first activity after the current one is started.
                            wftemp.StartedDate = DateTime.Now;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>Reverses workflow date tracking based on activity template ID. Clears CompletedDate, SkippedDate, StartedDate in order</summary>
        public async Task ResetFinalizedDate(int IDWorkflow, int IDWorkflowActivityTemplate)
        {
            var workflow = await db.Workflow.FirstOrDefaultAsync(a =>
                a.IDWorkflow == IDWorkflow
            );
            if (AllowsActivityUpdates(workflow))
            {
                var wfActivities = await db
                    .WorkflowActivity.Join(
                        db.WorkflowActivityTemplate,
                        a => a.WorkflowActivityTemplateID,
                        at => at.IDWorkflowActivityTemplate,
                        (a, at) => new { a, at }
                    )
                    .Where(w => w.a.WorkflowID == IDWorkflow)
                    .OrderByDescending(w => w.a.TotalSequence)
                    .Select(w => new { w.a, w.at })
                    .ToListAsync();

                // Example with TotalSequence 5, 4, 3 and the chosen template at 3: activities 5
                // and 4 lose all three dates. Activity 3 loses its completion and skip dates, then
                // the walk stops.
                foreach (var wf in wfActivities)
                {
                    wf.a.CompletedDate = null;
                    wf.a.SkippedDate = null;

                    // The break comes before StartedDate is cleared, so the matched activity stays
                    // started. With no match, every activity is cleared.
                    if (wf.at.IDWorkflowActivityTemplate == IDWorkflowActivityTemplate)
                        break;

                    wf.a.StartedDate = null;
                }
            }
        }
    }
}
