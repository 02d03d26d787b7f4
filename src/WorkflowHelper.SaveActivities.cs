/*
 * Saves a workflow's grid of activity view models to the database and reports which activities
 * were newly started or completed and which one is now current. Each grid row is matched by ID to
 * a stored activity, or a new one is created, and its fields are copied across. Saves are placed
 * between steps so that generated IDs exist before the workflow's current activity, parent links
 * and blocking/completion links use them. Stored activities missing from the grid are deleted
 * last, after their references are cleared. Template actions are also read here, ordered by
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Talrenia.Common.Models;
using Talrenia.Common.EFCore;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Helpers;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Gets the actions of one template activity, in their sequence.
        /// </summary>
        public IList<IWorkflowTemplateActivityAction> GetWorkflowActivityTemplateActions(int WorkflowActivityTemplateID)
        {
            // Sorting happens in the query, so callers receive the actions already in sequence
            // order.
            return db.WorkflowTemplateActivityAction.Where(a => a.WorkflowTemplateActivityID == WorkflowActivityTemplateID).OrderBy(a => a.Sequence).ToList();
        }

        public async Task<SaveActivitiesResult<TKey>> SaveActivities(IWorkflow<TKey> Workflow, List<WorkflowActivityViewModel<TKey>> grdWorkflowActivity)
        {

            // When updates are not allowed, nothing is read or written, and the result holds empty
            // lists and no current activity.
            if (!AllowsActivityUpdates(Workflow))
            {
                return new SaveActivitiesResult<TKey>
                {
                    StartedActivities = new List<IWorkflowActivity<TKey>>(),
                    CompletedActivities = new List<IWorkflowActivity<TKey>>(),
                    CurrentWorkflowActivity = null
                };
            }

            TruncateActivityDates(grdWorkflowActivity);

            // The in-memory helper gets the same activity and parent-completion rules, so it picks
            // the current activity the same way the persisted workflow would.
            var inMemoryHelper = new WorkflowHelperInMemory<TKey>();
            inMemoryHelper.ActivityRule = ActivityRule;
            inMemoryHelper.ParentCompletionRule = ParentCompletionRule;

            inMemoryHelper.SetDataTree(grdWorkflowActivity.ToArray());
            inMemoryHelper.UpdateTotalSequence();

            // These are all activities stored for the workflow before this save; any of them not
            // matched by a grid row is deleted at the end.
            var storedActivities = await db.WorkflowActivity.Where(a => a.WorkflowID == Workflow.IDWorkflow).ToListAsync();


            // Maps each row's incoming ID, including temporary IDs of unsaved rows, to its entity.
            // Negative parent IDs and the Blocks and Completes lists are later resolved through
            // this map. Dictionary.Add throws if two rows share an ID.
            var parentLinks = new Dictionary<int, IWorkflowActivity<TKey>>();
            //establish new parent-child relationships
            var activityLinks = new Dictionary<WorkflowActivityViewModel<TKey>, IWorkflowActivity<TKey>>();
            var startedActivities = new List<IWorkflowActivity<TKey>>();
            var completedActivities = new List<IWorkflowActivity<TKey>>();
            foreach (WorkflowActivityViewModel<TKey> actvm in grdWorkflowActivity)
            {
                // A row whose ID matches no stored activity of this workflow is treated as new.
                var a = storedActivities.Where(a => a.IDWorkflowActivity == actvm.IDWorkflowActivity).FirstOrDefault();
                if (a == null)
                {
                    a = db.WorkflowActivity.New();
                    a.WorkflowID = Workflow.IDWorkflow;
                    a.SourceRecordID = actvm.SourceRecordID;
                    a.SourceTableName = actvm.SourceTableName;
                    a.PluginWorkflowTemplateID = actvm.PluginWorkflowTemplateID;

                    // The key must be the row's incoming ID, added before that ID is reset to zero
                    // below.
                    parentLinks.Add(actvm.IDWorkflowActivity, a);

                    db.WorkflowActivity.Add(a);
                    // Zero marks this row as new, so the loop after the first save can copy the
                    // generated ID back. ReflectionCopy excludes this property, so the zero never
                    // reaches the entity.
                    actvm.IDWorkflowActivity = 0;
                    actvm.Workflow = Workflow;
                }
                else
                {
                    parentLinks.Add(actvm.IDWorkflowActivity, a);
                }

                actvm.WorkflowID = Workflow.IDWorkflow;


                // These checks run before ReflectionCopy overwrites the entity's dates; only a
                // change from null to set counts as started or completed.
                if (a.StartedDate == null && actvm.StartedDate != null) startedActivities.Add(a);
                if (a.CompletedDate == null && actvm.CompletedDate != null) completedActivities.Add(a);


                Reflection.ReflectionCopy(actvm, a, "IDWorkflowActivity", "AddDate", "AddUser", "ChangeUser", "ChangeDate");

                //bad state handling
                if (a.ParentWorkflowActivityID < 0)
                {
                    // A negative parent is a temporary ID of an unsaved row and cannot be stored
                    // as a key, so it is cleared here and resolved after IDs are generated.
                    a.ParentWorkflowActivityID = null;
                }

                activityLinks.Add(actvm, a);
            }

            //save so that the ids for new entities are correct
            await db.SaveChangesAsync();

            //update actvm ids
            foreach (var act in activityLinks.Where(a => a.Key.IDWorkflowActivity == 0))
            {
                // For example, a new row sent as -1 that is stored as 57 now carries 57.
                act.Key.IDWorkflowActivity = act.Value.IDWorkflowActivity;
            }

            // The current activity is chosen only after the grid rows hold real IDs, so the
            // workflow points at a stored activity.
            var currentWorkflowActivity = inMemoryHelper.GetCurrentActivity(grdWorkflowActivity);
            if (currentWorkflowActivity != null)
            {
                Workflow.CurrentWorkflowActivityID = currentWorkflowActivity.IDWorkflowActivity;
                Workflow.CurrentWorkflowActivityTemplateID = currentWorkflowActivity.WorkflowActivityTemplateID;
            }
            else
            {
                Workflow.CurrentWorkflowActivityID = null;
                Workflow.CurrentWorkflowActivityTemplateID = null;
            }

            //save so that the matching ids are correct
            await db.SaveChangesAsync();


            //establish links
            foreach (var act in activityLinks.Keys.Where(a => a.ParentWorkflowActivityID.HasValue && a.ParentWorkflowActivityID < 0))
            {
                //associate upwards
                activityLinks[act].ParentWorkflowActivityID = parentLinks[act.ParentWorkflowActivityID.Value].IDWorkflowActivity;
            }

            // Every grid activity now has a real ID, and this list selects which stored link rows
            // to load and which stored activities to keep.
            var IDWorkflowActivitySelection = activityLinks.Select(lnk => lnk.Value.IDWorkflowActivity).ToList();

            var workflowActivityCompletionLinks = await db.WorkflowActivityCompletionLink.Where(a => IDWorkflowActivitySelection.Contains(a.WorkflowActivityID)).ToListAsync();
            var workflowActivityBlockingLinks = await db.WorkflowActivityBlockingLink.Where(a => IDWorkflowActivitySelection.Contains(a.WorkflowActivityID)).ToListAsync();


            //apply completion & blocking links
            foreach (var actvm in activityLinks.Keys)
            {
                var act = activityLinks[actvm];

                //get existing blocking links
                var existingblocks = workflowActivityBlockingLinks.Where(a => a.WorkflowActivityID == act.IDWorkflowActivity).ToList();

                //get blocking links to delete
                var blocksrem = existingblocks.Where(a => !actvm.Blocks.Contains(a.BlocksWorkflowActivityID)).ToList();

                //get blocking links to add
                var blocksadd = actvm.Blocks.Where(a => !existingblocks.Select(b => b.BlocksWorkflowActivityID).Contains(a)).Select(b => parentLinks[b].IDWorkflowActivity).ToList();

                //remove old blocking links
                db.WorkflowActivityBlockingLink.RemoveRange(blocksrem);

                //add new blocking links
                foreach (var i in blocksadd)
                {
                    var newblockingrelationship = db.WorkflowActivityBlockingLink.New();
                    newblockingrelationship.BlocksWorkflowActivityID = i;
                    newblockingrelationship.WorkflowActivityID = act.IDWorkflowActivity;
                    db.WorkflowActivityBlockingLink.Add(newblockingrelationship);
                }


                //get existing completion links
                var existingcompletes = workflowActivityCompletionLinks.Where(a => a.WorkflowActivityID == act.IDWorkflowActivity).ToList();

                //get completion links to delete
                var completesrem = existingcompletes.Where(a => !actvm.Completes.Contains(a.CompletesWorkflowActivityID)).ToList();

                //get completion links to add
                var completesadd = actvm.Completes.Where(a => !existingcompletes.Select(b => b.CompletesWorkflowActivityID).Contains(a))
                    .Select(b => parentLinks[b].IDWorkflowActivity).ToList();

                //remove old completion links
                db.WorkflowActivityCompletionLink.RemoveRange(completesrem);

                //add new completion links
                foreach (var i in completesadd)
                {
                    var newcompletionrelationship = db.WorkflowActivityCompletionLink.New();
                    newcompletionrelationship.CompletesWorkflowActivityID = i;
                    newcompletionrelationship.WorkflowActivityID = act.IDWorkflowActivity;
                    db.WorkflowActivityCompletionLink.Add(newcompletionrelationship);
                }
            }

            // Link changes are saved before any activity is deleted.
            await db.SaveChangesAsync();

            // Stored activities whose IDs are no longer in the grid are the ones the user removed.
            var removedActivities = storedActivities.Where(a => !IDWorkflowActivitySelection.Contains(a.IDWorkflowActivity)).ToList();

            //delete unselected WorkflowActivityReferences
            await ActivityReferences.ClearAsync(removedActivities);

            //delete unselected WorkflowActivities
            foreach (var a in removedActivities) db.WorkflowActivity.Remove(a);

            await db.SaveChangesAsync();

            // The started and completed lists hold entities, so new activities in them already
            // carry their generated IDs.
            return new SaveActivitiesResult<TKey>() { StartedActivities = startedActivities, CompletedActivities = completedActivities, CurrentWorkflowActivity = currentWorkflowActivity };
        }
    }
}
