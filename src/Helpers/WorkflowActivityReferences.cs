/*
 * Detaches a set of workflow activities from everything that references them. It marks blocking
 * and completion links that touch them for removal, gives surviving children a new parent, and
 * clears the current-activity and template pointers of workflows that point at them. ClearAsync
 * runs the four protected steps in a fixed order, and each step queries db with the same distinct
 * ID list. No save is issued here, so the caller must persist the tracked changes. The reparenting
 * step uses the static NearestSurvivingParent helper to skip over chains of deleted parents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.Data;

namespace Talrenia.Workflow.Helpers
{
    public class WorkflowActivityReferences<TKey> : IWorkflowActivityReferences<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        protected readonly IWorkflowDbContext<TKey> db;

        public WorkflowActivityReferences(IWorkflowDbContext<TKey> db)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
        }

        // Removes every link to the given activities, reparents any surviving
        // children to the nearest surviving ancestor and clears current-activity
        // pointers to them.
        public virtual async Task ClearAsync(IEnumerable<IWorkflowActivity<TKey>> activities)
        {
            ArgumentNullException.ThrowIfNull(activities);

            // The input is materialized once because it is read twice: once for the IDs and again
            // later for the parent lookup in ReparentSurvivingChildrenAsync.
            List<IWorkflowActivity<TKey>> deleted = activities.ToList();
            List<int> activityIDs = deleted.Select(a => a.IDWorkflowActivity)
                .Distinct().ToList();
            // Empty input, including a list whose activities share one ID, returns before any
            // query runs.
            if (activityIDs.Count == 0)
            {
                return;
            }

            await RemoveBlockingLinksAsync(activityIDs);
            await RemoveCompletionLinksAsync(activityIDs);
            await ReparentSurvivingChildrenAsync(deleted, activityIDs);
            await ClearCurrentActivityPointerAsync(activityIDs);
        }

        protected virtual async Task RemoveBlockingLinksAsync(
            IReadOnlyCollection<int> activityIDs)
        {
            // A blocking link is removed if either of its ends is a deleted activity. It is also
            // removed if its instance link points at a deleted activity.
            var links = await db.WorkflowActivityBlockingLink
                .Where(a => activityIDs.Contains(a.WorkflowActivityID)
                    || activityIDs.Contains(a.BlocksWorkflowActivityID)
                    || (a.BlocksActivityInstanceLink != null
                        && activityIDs.Contains(
                            a.BlocksActivityInstanceLink.IDWorkflowActivity)))
                .ToListAsync();
            db.WorkflowActivityBlockingLink.RemoveRange(links);
        }

        protected virtual async Task RemoveCompletionLinksAsync(
            IReadOnlyCollection<int> activityIDs)
        {
            var links = await db.WorkflowActivityCompletionLink
                .Where(a => activityIDs.Contains(a.WorkflowActivityID)
                    || activityIDs.Contains(a.CompletesWorkflowActivityID))
                .ToListAsync();
            db.WorkflowActivityCompletionLink.RemoveRange(links);
        }

        protected virtual async Task ReparentSurvivingChildrenAsync(
            IReadOnlyCollection<IWorkflowActivity<TKey>> deleted,
            IReadOnlyCollection<int> activityIDs)
        {
            // Children that are themselves being deleted are excluded, so only activities that
            // outlive the call are reparented.
            List<IWorkflowActivity<TKey>> children = await db.WorkflowActivity
                .Where(a => a.ParentWorkflowActivityID != null
                    && activityIDs.Contains(a.ParentWorkflowActivityID.Value)
                    && !activityIDs.Contains(a.IDWorkflowActivity))
                .ToListAsync();
            if (children.Count == 0)
            {
                return;
            }

            // GroupBy keeps only the first entry for each ID, so duplicate activities in the input
            // do not make ToDictionary throw.
            Dictionary<int, int?> deletedParentByID = deleted
                .GroupBy(a => a.IDWorkflowActivity)
                .ToDictionary(g => g.Key, g => g.First().ParentWorkflowActivityID);
            foreach (IWorkflowActivity<TKey> child in children)
            {
                // For example, with deleted 5→3 and 3→1, a child under 5 moves to 1. If the chain
                // ends at null, the child becomes a root.
                child.ParentWorkflowActivityID = NearestSurvivingParent(
                    child.ParentWorkflowActivityID, deletedParentByID);
            }
        }

        protected virtual async Task ClearCurrentActivityPointerAsync(
            IReadOnlyCollection<int> activityIDs)
        {
            List<IWorkflow<TKey>> workflows = await db.Workflow
                .Where(w => w.CurrentWorkflowActivityID != null
                    && activityIDs.Contains(w.CurrentWorkflowActivityID.Value))
                .ToListAsync();
            foreach (IWorkflow<TKey> workflow in workflows)
            {
                // Both pointers are cleared together so a workflow never keeps a template ID
                // without its activity.
                workflow.CurrentWorkflowActivityID = null;
                workflow.CurrentWorkflowActivityTemplateID = null;
            }
        }

        // Walks up through deleted ancestors until it reaches a surviving (or
        // null) parent. The number of steps is bounded by the number of deleted
        // entries so a degenerate cycle cannot spin forever.
        public static int? NearestSurvivingParent(
            int? parentID, Dictionary<int, int?> deletedParentByID)
        {
            // The loop makes at most one step for each dictionary entry. With an empty dictionary
            // it returns parentID unchanged.
            for (int steps = 0; steps < deletedParentByID.Count && parentID != null; steps++)
            {
                if (!deletedParentByID.TryGetValue(parentID.Value, out int? ancestor))
                {
                    return parentID;
                }
                parentID = ancestor;
            }
            return parentID;
        }
    }
}
