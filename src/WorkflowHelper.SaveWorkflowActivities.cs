/*
 * Saves an edited list of workflow activities by matching each submitted view model to a stored
 * activity by ID, creating new rows where none match and copying the submitted values onto them.
 * The first save gives new rows their real IDs, which are written back to the view models. The
 * process's current activity is then set, temporary negative parent IDs are resolved to real ones,
 * and blocking and completion links are brought in line with each activity's lists. Stored
 * activities missing from the list are deleted last, and the newly started and completed
 * activities are returned with the current one.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Common.EFCore;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;


namespace Talrenia.Workflow
{
    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
    {
        public async Task<SaveActivitiesResult<TKey>> SaveWorkflowActivities(IWorkflow<TKey> Workflow,
                                                                             List<WorkflowActivityViewModel<TKey>> grdWorkflowActivity)
        {
            // When updates are not allowed, an empty result is returned and nothing is read or
            // saved.
            if (!AllowsActivityUpdates(Workflow))
                return new SaveActivitiesResult<TKey>() { StartedActivities = new List<IWorkflowActivity<TKey>>(), CompletedActivities = new List<IWorkflowActivity<TKey>>(), CurrentWorkflowActivity = null };
            
            // workaround for date time offset issue in (at least) our sqlite in memory testing, useful for mysql and EF
            TruncateActivityDates(grdWorkflowActivity);
            WorkflowHelperInMemory<TKey> inMemoryHelper = new WorkflowHelperInMemory<TKey>();
            inMemoryHelper.ActivityRule = ActivityRule;
            inMemoryHelper.ParentCompletionRule = ParentCompletionRule;
            // The helper works on the same view model objects, so GetCurrentActivity later sees
            // the IDs written back after the first save.
            inMemoryHelper.SetDataTree(grdWorkflowActivity.ToArray());
            inMemoryHelper.UpdateTotalSequence();
            // Loaded once: used to match submitted rows here and to find rows to delete at the
            // end.
            var storedActivities = await db.WorkflowActivity.Where(a => a.WorkflowID == Workflow.IDWorkflow).ToListAsync();

            // Keyed by the ID as submitted, before new rows are reset to 0, so temporary negative
            // IDs can later be resolved to the saved entities. A duplicate submitted ID makes Add
            // throw.
            var parentLinks = new Dictionary<int, IWorkflowActivity<TKey>>();
            
            var actListMap = new Dictionary<WorkflowActivityViewModel<TKey>, IWorkflowActivity<TKey>>();

            List<IWorkflowActivity<TKey>> started = new List<IWorkflowActivity<TKey>>();
            List<IWorkflowActivity<TKey>> completed = new List<IWorkflowActivity<TKey>>();

            foreach (WorkflowActivityViewModel<TKey> actvm in grdWorkflowActivity)
            {
                // A submitted ID with no stored match, such as a negative temporary one, is
                // treated as a new activity.
                IWorkflowActivity<TKey> act = storedActivities.Where(a => a.IDWorkflowActivity == actvm.IDWorkflowActivity).FirstOrDefault();

                if (act == null)
                {
                    act = this.db.WorkflowActivity.New();
                    act.WorkflowID = Workflow.IDWorkflow;
                    act.SourceRecordID = actvm.SourceRecordID;
                    act.SourceTableName = actvm.SourceTableName;
                    act.PluginWorkflowTemplateID = actvm.PluginWorkflowTemplateID;

                    parentLinks.Add(actvm.IDWorkflowActivity, act);
                    this.db.WorkflowActivity.Add(act);
                    // Zero marks the row as new, so the loop after the first save knows to copy
                    // its generated ID back.
                    actvm.IDWorkflowActivity = 0;

                    actvm.Workflow = Workflow;
                }
                else
                {
                    parentLinks.Add(actvm.IDWorkflowActivity, act); // already exist, need byID in new list
                }

                actvm.WorkflowID = Workflow.IDWorkflow;

                // Checked before ReflectionCopy overwrites the entity's dates, so only a date that
                // goes from empty to set counts as newly started or completed.
                if (act.StartedDate == null && actvm.StartedDate != null)
                    started.Add(act);
                if (act.CompletedDate == null && actvm.CompletedDate != null)
                    completed.Add(act);

                // The ID and the add and change audit fields are left as they are on the entity.
                actvm.ReflectionCopy(act, nameof(actvm.IDWorkflowActivity), nameof(actvm.AddDate), nameof(actvm.AddUser), nameof(actvm.ChangeUser), nameof(actvm.ChangeDate));


                // The entity must not be saved with a temporary parent ID. The view model keeps
                // the negative value so the real parent can be found after saving.
                if (act.ParentWorkflowActivityID < 0)
                    act.ParentWorkflowActivityID = null;

                actListMap.Add(actvm, act);
            }

            // This save assigns IDs to new activities, which the link and parent steps below need.
            await db.SaveChangesAsync();

            // The new rows' view models take their generated IDs, which the steps below need.
            foreach (var newRecord in actListMap.Where(a => a.Key.IDWorkflowActivity == 0))
            {
                newRecord.Key.IDWorkflowActivity = newRecord.Value.IDWorkflowActivity;
            }

            // Runs after the IDs are copied back, so the current activity's ID is a real one.
            IWorkflowActivity<TKey> currentActivity = inMemoryHelper.GetCurrentActivity(grdWorkflowActivity);
            if (currentActivity != null)
            {
                Workflow.CurrentWorkflowActivityID = currentActivity.IDWorkflowActivity;
                Workflow.CurrentWorkflowActivityTemplateID = currentActivity.WorkflowActivityTemplateID;
            }
            else
            {
                Workflow.CurrentWorkflowActivityID = null;
                Workflow.CurrentWorkflowActivityTemplateID = null;
            }

            await db.SaveChangesAsync();

            // Example: a new parent submitted as -1 and its child with parent -1. After saving,
            // the parent has ID 57, so the child's entity gets parent 57. A negative parent with
            // no submitted row throws KeyNotFoundException.
            var newChildren = actListMap.Keys.Where(a => a.ParentWorkflowActivityID != null && a.ParentWorkflowActivityID < 0);
            foreach (var child in newChildren)
            {
                actListMap[child].ParentWorkflowActivityID = parentLinks[(int)child.ParentWorkflowActivityID].IDWorkflowActivity;
            }

            // IDs of every activity kept. Used to load links and to decide which stored activities
            // to delete.
            List<int> IDWorkflowActivityList = actListMap.Select(n => n.Value.IDWorkflowActivity).ToList();
            var existingCompletes = await db.WorkflowActivityCompletionLink.Where(a => IDWorkflowActivityList.Contains(a.WorkflowActivityID)).ToListAsync();


            var existingBlocks = await db.WorkflowActivityBlockingLink.Where(a => IDWorkflowActivityList.Contains(a.WorkflowActivityID)).ToListAsync();

            foreach (var r in actListMap.Keys)
            {
                IWorkflowActivity<TKey> actEnt = actListMap[r];
                List<IWorkflowActivityBlockingLink<TKey>> existingblocks = existingBlocks.Where(a => a.WorkflowActivityID == actEnt.IDWorkflowActivity).ToList();
                // Example: stored links to {3, 5} and Blocks {5, 8} remove the link to 3 and add
                // one to 8. Link 5 is left untouched.
                List<IWorkflowActivityBlockingLink<TKey>> delBlocks = existingblocks.Where(a => !r.Blocks.Contains(a.BlocksWorkflowActivityID)).ToList();
                List<int> addBlocks = r.Blocks.Where(a => !existingblocks.Select(b => b.BlocksWorkflowActivityID).Contains(a)).ToList();
                

                this.db.WorkflowActivityBlockingLink.RemoveRange(delBlocks);

                foreach(var linkedActivityID in addBlocks)
                {
                    var link = this.db.WorkflowActivityBlockingLink.New();
                    link.BlocksWorkflowActivityID = linkedActivityID;
                    link.WorkflowActivityID = actEnt.IDWorkflowActivity;
                    this.db.WorkflowActivityBlockingLink.Add(link);
                }


                List<IWorkflowActivityCompletionLink<TKey>> existingcompletes = existingCompletes.Where(a => a.WorkflowActivityID == actEnt.IDWorkflowActivity).ToList();
                // Same comparison as for blocking links, applied to Completes.
                List<IWorkflowActivityCompletionLink<TKey>> delCompletes = existingcompletes.Where(a => !r.Completes.Contains(a.CompletesWorkflowActivityID)).ToList();
                List<int> addCompletes = r.Completes.Where(a => !existingcompletes.Select(b => b.CompletesWorkflowActivityID).Contains(a)).ToList();
               
        
                this.db.WorkflowActivityCompletionLink.RemoveRange(delCompletes);

                foreach (var linkedActivityID in addCompletes)
                {
                    var link = this.db.WorkflowActivityCompletionLink.New();
                    link.CompletesWorkflowActivityID = linkedActivityID;
                    link.WorkflowActivityID = actEnt.IDWorkflowActivity;
                    this.db.WorkflowActivityCompletionLink.Add(link);
                }
            }

            // Saves the parent ID fixes and the link changes together.
            await db.SaveChangesAsync();

            var dels = storedActivities.Where(a => !IDWorkflowActivityList.Contains(a.IDWorkflowActivity)).ToList();
            // References are cleared and awaited before the rows are removed.
            await ActivityReferences.ClearAsync(dels);
            foreach (var del in dels)
            {
                this.db.WorkflowActivity.Remove(del);
            }

            await db.SaveChangesAsync();

            return new SaveActivitiesResult<TKey>() { StartedActivities = started, 
                                                        CompletedActivities = completed,
                                                        CurrentWorkflowActivity = currentActivity};            
        }
    }
}
