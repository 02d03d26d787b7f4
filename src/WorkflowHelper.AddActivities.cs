/*
 * Creates the concrete activity rows for one workflow from the activities of the template it
 * points to, plus the parent links and the blocking and completion links between those rows. The
 * method loads the workflow and its template activities, then builds one new activity per template
 * activity and records the pairing in a dictionary. A first save assigns the new rows their ids.
 * The parent links, the started date and the link rows all need those ids, and a second save
 * writes them. All of this runs inside the caller's transaction, or inside one opened and
 * committed here.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Talrenia.Common;
using Talrenia.Common.Models;
using Talrenia.Common.EFCore;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        public async Task AddWorkflowActivites(int WorkflowID)
        {
            // Stays null when the caller already has a transaction open, so the commit and
            // rollback below are skipped and the caller decides the outcome.
            IDbContextTransaction dbContextTransaction = null;
            if (db.Database.CurrentTransaction == null)
                dbContextTransaction = db.Database.BeginTransaction();
            try
            {
                // FirstAsync throws when no workflow has this id; the catch block logs the
                // exception and rethrows it.
                var workflowInstance = await db.Workflow.Where(a => a.IDWorkflow == WorkflowID).FirstAsync();


                // The ordering, by parent template id and then by Sequence, sets the order of the
                // loop below, so it decides the Sequence numbers and which activities receive date
                // estimates.
                var workflowTemplateActivities = await db.WorkflowTemplate
                    .Join
                    (
                        db.WorkflowTemplateActivity,
                        WorkflowTemplate => WorkflowTemplate.IDWorkflowTemplate,
                        WorkflowTemplateActivity => WorkflowTemplateActivity.WorkflowTemplateID,
                        (WorkflowTemplate, WorkflowTemplateActivity) => new
                        {
                            WorkflowTemplate,
                            WorkflowTemplateActivity
                        })
                    .Join
                    (
                        db.WorkflowActivityTemplate,
                        h0 => h0.WorkflowTemplateActivity.WorkflowActivityTemplateID,
                        activity => activity.IDWorkflowActivityTemplate,
                        (h0, activity) => new
                        {
                            WorkflowTemplate = h0.WorkflowTemplate,
                            WorkflowTemplateActivity = h0.WorkflowTemplateActivity,
                            activity = activity
                        })
                    .Where(a => a.WorkflowTemplate.IDWorkflowTemplate == workflowInstance.WorkflowTemplateID)
                    .OrderBy(a => a.WorkflowTemplateActivity.ParentWorkflowActivityTemplateID)
                    .ThenBy(a => a.WorkflowTemplateActivity.Sequence)
                    .Select(a => new { WorkflowTemplateActivity = a.WorkflowTemplateActivity, activity = a.activity })
                    .ToListAsync();

                // These ids restrict the blocking and completion link rows to those whose source
                // activity belongs to this template.
                var workflowTemplateActivityIds = workflowTemplateActivities.Select(a => a.WorkflowTemplateActivity.IDWorkflowTemplateActivity).ToList();


                var workflowTemplateWorkflowTemplateActivityBlockingLink = await db.WorkflowTemplateWorkflowTemplateActivityBlockingLink.Where(a => workflowTemplateActivityIds.Contains(a.WorkflowTemplateActivityID)).ToListAsync();

                var workflowTemplateWorkflowTemplateActivityCompletionLink = await db.WorkflowTemplateWorkflowTemplateActivityCompletionLink.Where(a => workflowTemplateActivityIds.Contains(a.WorkflowTemplateActivityID)).ToListAsync();


                // Maps each template activity object from the list above to its new activity; the
                // lookups further down use those same objects as keys.
                var activities = new Dictionary<IWorkflowTemplateActivity, IWorkflowActivity<TKey>>();

                if (!workflowInstance.StartDate.HasValue)
                    workflowInstance.StartDate = DateTime.Now;
                DateTime baseDate = workflowInstance.StartDate.Value;
                // totalSequence numbers the activities from 0 in loop order. isFirst holds only
                // while the first activity is being built.
                int totalSequence = 0;
                bool isFirst = true;
                foreach (var workflowTemplateActivity in workflowTemplateActivities)
                {
                    var newWorkflowActivity = db.WorkflowActivity.New();
                    newWorkflowActivity.WorkflowActivityTemplateID = workflowTemplateActivity.activity.IDWorkflowActivityTemplate;
                    newWorkflowActivity.WorkflowID = workflowInstance.IDWorkflow;
                    newWorkflowActivity.Sequence = totalSequence;
                    // The post-increment gives Sequence and TotalSequence the same value, so the
                    // third activity gets 2 for both.
                    newWorkflowActivity.TotalSequence = totalSequence++;
                    newWorkflowActivity.BackfillDates = workflowTemplateActivity.WorkflowTemplateActivity.BackfillDates;
                    newWorkflowActivity.IsReminder = workflowTemplateActivity.activity.IsReminder;
                    newWorkflowActivity.RepeatingReminder = workflowTemplateActivity.activity.RepeatingReminder;
                    newWorkflowActivity.EmailTemplateTitle = workflowTemplateActivity.WorkflowTemplateActivity.EmailTemplateTitle;
                    newWorkflowActivity.HoursFrom = workflowTemplateActivity.WorkflowTemplateActivity.HoursFrom;

                    // In SequentialOnCompletion mode only the first activity gets an estimate and
                    // the rest stay null. In other modes each estimate starts from the BaseDate
                    // returned for the previous activity, so the dates chain forward.
                    if (EstimationMode == WorkflowEstimationMode.SequentialOnCompletion && !isFirst)
                        newWorkflowActivity.EstimatedDate = null;
                    else
                    {
                        var calc = await CalculateEstimatedDate(baseDate, workflowInstance, workflowTemplateActivity.activity, workflowTemplateActivity.WorkflowTemplateActivity, newWorkflowActivity);
                        newWorkflowActivity.EstimatedDate = calc.EstimatedDate;
                        baseDate = calc.BaseDate;
                    }
                    isFirst = false;
                    db.WorkflowActivity.Add(newWorkflowActivity);

                    // Dictionary.Add throws if the same template activity object appears twice in
                    // the list.
                    activities.Add(workflowTemplateActivity.WorkflowTemplateActivity, newWorkflowActivity);
                }
                // Saving here fills IDWorkflowActivity on the new rows, which the parent
                // assignments and link rows below read.
                await db.SaveChangesAsync();
                foreach (var parent in activities.Keys.Where(a => a.ParentWorkflowActivityTemplateID != null))
                {
                    var parentId = parent.ParentWorkflowActivityTemplateID;
                    // First throws when the parent template activity isn't among this template's
                    // activities; the catch then rolls back any transaction opened here.
                    var parentAct = workflowTemplateActivities.Where(a => a.WorkflowTemplateActivity.IDWorkflowTemplateActivity == parentId).Select(a => a.WorkflowTemplateActivity).First();
                    activities[parent].ParentWorkflowActivityID = activities[parentAct].IDWorkflowActivity;
                }

                // The top-level activity with the lowest Sequence is marked as started. With no
                // template activities, starting is null and nothing is marked.
                var starting = activities.Select(a => a.Value).Where(a => a.ParentWorkflowActivityID == null).OrderBy(a => a.Sequence).FirstOrDefault();
                if (starting != null)
                    starting.StartedDate = workflowInstance.StartDate ?? DateTime.Now;


                // Both joins are inner joins on the dictionary, so a template link is copied only
                // when its source and its blocked activity both belong to this template. Here
                // parent is the blocking activity and child is the one it blocks.
                var links = workflowTemplateWorkflowTemplateActivityBlockingLink.Join(
                        activities,
                        b => b.WorkflowTemplateActivityID,
                        p => p.Key.IDWorkflowTemplateActivity,
                        (b, p) => new { b, p })
                    .Join(activities,
                         a => a.b.BlocksWorkflowTemplateActivityID,
                        c => c.Key.IDWorkflowTemplateActivity,
                        (a, c) => new { parent = a.p.Value, child = c.Value })
                    .ToList();

                foreach (var link in links)
                {
                    var newLink = db.WorkflowActivityBlockingLink.New();
                    newLink.WorkflowActivityID = link.parent.IDWorkflowActivity;
                    newLink.BlocksWorkflowActivityID = link.child.IDWorkflowActivity;


                    db.WorkflowActivityBlockingLink.Add(newLink);
                }


                // Works the same way as the blocking links, except that child is the activity that
                // the parent completes.
                var linkCompletionLink = workflowTemplateWorkflowTemplateActivityCompletionLink.Join(
                             activities,
                    b => b.WorkflowTemplateActivityID,
                    p => p.Key.IDWorkflowTemplateActivity,
                    (b, p) => new { b, p })
                .Join(activities,
                       a => a.b.CompletesWorkflowTemplateActivityID,
                      c => c.Key.IDWorkflowTemplateActivity,
                      (a, c) => new { parent = a.p.Value, child = c.Value })
                 .ToList();

                foreach (var link in linkCompletionLink)
                {
                    var newLink = db.WorkflowActivityCompletionLink.New();
                    newLink.WorkflowActivityID = link.parent.IDWorkflowActivity;
                    newLink.CompletesWorkflowActivityID = link.child.IDWorkflowActivity;


                    db.WorkflowActivityCompletionLink.Add(newLink);
                }

                // This second save writes the parent ids, the started date and both kinds of link
                // rows.
                await db.SaveChangesAsync();
                // Commits only a transaction that this method opened itself.
                dbContextTransaction?.Commit();
            }
            catch (Exception ex)
            {
                // Logger may be null, in which case nothing is logged before the exception is
                // rethrown.
                Logger?.LogError(ex, "Error in AddWorkflowActivites");
                dbContextTransaction?.Rollback();
                throw;
            }

        }
    }
}
