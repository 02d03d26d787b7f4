/*
 * Keeps a workflow's activity hierarchy in memory and applies completion and insertion rules to
 * it. The public tree field maps each parent activity ID to its children sorted by Sequence, with
 * 0 standing for top-level activities. DataTree builds this map. It must be assigned, directly or
 * through InsertScenario's treeData, before any other method reads it. ActivitySetComplete pushes
 * a completion date to earlier siblings, listed Completes targets and children, starts the next
 * sibling, and may date the parent. InsertScenario turns template activities into new ones with
 * temporary negative IDs, and UpdateTotalSequence numbers the whole tree depth-first.
 */
using Talrenia.Workflow.Models;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

/// <summary>
/// Actual workflow code (not using EF).
/// </summary>
public class WorkflowHelper2<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Temporary IDs for inserted activities run -1, -2 and so on. The counter is never reset, so
    /// IDs stay distinct across InsertScenario calls on one instance.
    /// </summary>
    private int tempId = -1;
    /// <summary>
    /// UpdateTotalSequence numbers items in list order, so each list must already be in Sequence
    /// order, as DataTree leaves it.
    /// </summary>
    public Dictionary<int, List<WorkflowActivityViewModel<TKey>>> tree = null;

    /// <summary>
    /// An activity with no entry in tree counts as complete with a null date.
    /// </summary>
    public virtual ActivityChildrenCompleteResult ActivityChildrenComplete(IWorkflowActivity<TKey> model)
    {
        var childrenComplete = true;
        DateTime? date = null;
        if (tree.ContainsKey(model.IDWorkflowActivity))
        {
            var data = tree[model.IDWorkflowActivity];
            for (var i = 0; i < data.Count; i++)
            {
                // When all children are complete the date is the latest of their dates.
                if (date == null || data[i].CompletedDate == null || data[i].CompletedDate > date)
                    date = data[i].CompletedDate;
                // The line above has just set date to null for this open child, so an incomplete
                // result always carries a null date.
                if (!data[i].CompletedDate.HasValue)
                {
                    childrenComplete = false;
                    break;
                }
            }
        }
        return new ActivityChildrenCompleteResult { childrenComplete = childrenComplete, date = date };
    }

    /// <summary>
    /// model must already hold its CompletedDate; data is the flat list of activities that
    /// siblings, Completes targets and the parent are looked up in.
    /// </summary>
    public virtual void ActivitySetComplete(WorkflowActivityViewModel<TKey>[] data, WorkflowActivityViewModel<TKey> model)
    {
        // The parent is found now, but its date is checked only at the end, after children and
        // siblings have been updated.
        WorkflowActivityViewModel<TKey> parentActivity = null;
        if (model.ParentWorkflowActivityID != null)
        {
            for (var i = 0; i < data.Length; i++)
            {
                if (data[i].IDWorkflowActivity == model.ParentWorkflowActivityID)
                {
                    parentActivity = data[i];
                    break;
                }
            }
        }

        // After sorting, the first later sibling met is the next one in Sequence, so only it gets
        // a start date. The sorted array is also what the recursive calls receive.
        data = data.OrderBy(d => d.Sequence).ToArray();

        for (var i = 0; i < data.Length; i++)
        {
            WorkflowActivityViewModel<TKey> d = data[i];
            if (d.IDWorkflowActivity != model.IDWorkflowActivity && d.ParentWorkflowActivityID == model.ParentWorkflowActivityID)
            {
                // An earlier sibling that is still open takes the completion date of the nearest
                // later completed sibling, and otherwise this step's date. It is then completed in
                // turn, which cascades its own rules.
                if (d.Sequence < model.Sequence && d.BackfillDates && d.CompletedDate == null && model.CompletedDate != null)
                {
                    // model itself can be the match, since it is completed and later. For example,
                    // with an open sibling at 1, a sibling at 3 done on D3 and model at 4, the
                    // sibling at 1 gets D3.
                    var future = data.Where(a => a.CompletedDate != null && a.Sequence > d.Sequence && a.ParentWorkflowActivityID == d.ParentWorkflowActivityID).OrderBy(a => a.Sequence).Select(a => a.CompletedDate).FirstOrDefault();
                    d.CompletedDate = future != null ? future : model.CompletedDate;
                    ActivitySetComplete(data, d);
                }
                else if (d.Sequence > model.Sequence)
                {
                    if (d.StartedDate == null)
                    {
                        d.StartedDate = model.CompletedDate;
                    }
                    // Stops the scan, so siblings beyond the next one keep their start dates.
                    break;
                }
            }
        }

        // For any "complete" activities, set them complete now
        var completeActivities = data.Where(a => a.CompletedDate == null && model.Completes.Contains(a.IDWorkflowActivity)).OrderBy(a => a.Sequence).ToArray();
        // Each open activity whose ID is in model.Completes gets the same date and cascades, in
        // Sequence order.
        foreach (var activity in completeActivities)
        {
            activity.CompletedDate = model.CompletedDate;
            ActivitySetComplete(data, activity);
        }

        // Set children as complete as well
        if (tree.ContainsKey(model.IDWorkflowActivity))
        {
            var children = tree[model.IDWorkflowActivity];
            if (children != null)
            {
                // Children come from tree rather than data. Each open child inherits the date and
                // applies its own rules.
                for (var i = 0; i < children.Count; i++)
                {
                    if (children[i].CompletedDate == null)
                    {
                        children[i].CompletedDate = model.CompletedDate;
                        ActivitySetComplete(data, children[i]);
                    }
                }
            }
        }

        // The parent is dated only when BackfillDates is set, as InsertScenario does for
        // CompletesParent templates. It gets its children's latest date but does not cascade
        // further.
        if (parentActivity != null && parentActivity.BackfillDates)
        {
            var parentComplete = ActivityChildrenComplete(parentActivity);
            if (parentComplete.childrenComplete && parentComplete.date != null)
            {
                parentActivity.CompletedDate = parentComplete.date;
            }
        }
    }

    /// <summary>
    /// Groups activities by parent ID, with null mapped to 0, then sorts each group. For example, A
    /// (no parent, seq 2), B (no parent, seq 1) and C (parent 5) give {0: [B, A], 5: [C]}.
    /// </summary>
    public virtual Dictionary<int, List<WorkflowActivityViewModel<TKey>>> DataTree(WorkflowActivityViewModel<TKey>[] data)
    {
        Dictionary<int, List<WorkflowActivityViewModel<TKey>>> newTree = [];
        for (var i = 0; i < data.Length; i++)
        {
            var d = data[i];
            var pid = d.ParentWorkflowActivityID ?? 0;
            if (!newTree.ContainsKey(pid))
            {
                newTree[pid] = [];
            }
            newTree[pid].Add(d);
        }

        foreach (var key in newTree.Keys)
        {
            newTree[key].Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
        }

        return newTree;
    }

    public virtual InsertScenarioResults InsertScenario(IWorkflowTemplate WorkflowTemplate, WorkflowTemplateActivityViewModel[] data, IWorkflowActivity<TKey> parent, Dictionary<int, List<WorkflowActivityViewModel<TKey>>> treeData = null, string StatusNote = null)
    {
        if (treeData != null)
        {
            tree = treeData;
        }
        // A child template goes under parent; otherwise the new activities become siblings that
        // follow parent.
        int? pid = parent.IDWorkflowActivity;
        if (!WorkflowTemplate.IsChild)
        {
            pid = parent.ParentWorkflowActivityID;
        }
        List<WorkflowActivityViewModel<TKey>> removeActivities = [];
        // This is the base Sequence for the new top-level activities. It stays 0 when pid has no
        // list in tree.
        decimal pos = default;
        if (tree.ContainsKey(pid ?? 0))
        {
            var activities = tree[pid ?? 0];
            if (WorkflowTemplate.IsChild)
            {
                for (var i = 0; i < activities.Count; i++)
                {
                    var d = activities[i];
                    // Ends one past the highest existing child. Children at 1, 2 and 4 give pos 5.
                    if (d.Sequence >= pos)
                    {
                        pos = d.Sequence + 1;
                    }
                }
            }
            else
            {
                // Siblings at or after the insertion point move down by the number of new
                // activities. With parent at 3 and two templates, a sibling at 4 moves to 6.
                pos = parent.Sequence + 1;
                for (var i = 0; i < activities.Count; i++)
                {
                    var d = activities[i];
                    if (d.Sequence >= pos)
                    {
                        d.Sequence = d.Sequence + data.Length;
                    }
                }
            }
        }

        Dictionary<int, WorkflowActivityViewModel<TKey>> newTree = [];
        var closingActivity = false;
        decimal max = default;
        var setFirstStartedDate = true;

        foreach (var model in data)
        {
            // Nested template activities keep their template Sequence. The parent ID here is still
            // the template's ID and is remapped in the second pass.
            var m = new WorkflowActivityViewModel<TKey>
            {
                IDWorkflowActivity = tempId--,
                ParentWorkflowActivityID = model.ParentWorkflowActivityTemplateID,
                WorkflowActivityTemplateID = model.WorkflowActivityTemplateID.Value,

                Description = model.Description,
                Blocks = model.Blocks,
                Sequence = (model.ParentWorkflowActivityTemplateID == null ? pos : 0) + model.Sequence,
                EstimatedDate = model.EstimatedDate,
                IsReminder = model.IsReminder,
                RepeatingReminder = model.RepeatingReminder,
            };
            // Only the first template activity starts immediately, at the current UTC time, and
            // only it takes StatusNote.
            if (setFirstStartedDate)
            {
                m.StartedDate = DateTime.UtcNow;
                setFirstStartedDate = false;
                if (StatusNote != null)
                {
                    m.StatusNote = StatusNote;
                }
            }
            // Keyed by template activity ID, so the second pass can translate template references
            // into the new temporary IDs.
            newTree[model.IDWorkflowTemplateActivity] = m;

            if (model.ClosingActivity)
            {
                closingActivity = true;
            }
        }

        foreach (var key in newTree.Keys)
        {
            var m = newTree[key];

            if (m.ParentWorkflowActivityID == null)
            {
                m.ParentWorkflowActivityID = pid;
                max = Math.Max(max, m.Sequence);
            }
            else
            {
                // Assumes the referenced parent template is among data; the same holds for each
                // Blocks entry below.
                m.ParentWorkflowActivityID = newTree[(int)m.ParentWorkflowActivityID].IDWorkflowActivity;
            }
            for (var i = 0; i < m.Blocks.Count(); i++)
            {
                m.Blocks[i] = newTree[m.Blocks[i]].IDWorkflowActivity;
            }

            if (WorkflowTemplate.IsChild && WorkflowTemplate.BlocksParent && m.ParentWorkflowActivityID == pid)
            {
                // Top-level new activities then block the parent they were inserted under.
                m.Blocks.Add(parent.IDWorkflowActivity);
            }
        }

        // Closing activity? Mark the existing activities after the new ones for removal
        if (closingActivity && tree.ContainsKey(pid ?? 0))
        {
            // Existing siblings placed after the new steps are returned for removal, not removed
            // from tree. Without siblings there is nothing to remove.
            foreach (var m in tree[pid ?? 0])
            {
                // max is the highest new top-level Sequence. In the shift example, templates at 0
                // and 1 land at 4 and 5, so the moved sibling at 6 is returned for removal.
                if (m.Sequence > max)
                {
                    removeActivities.Add(m);
                }
            }
        }

        // Child activities? Are they supposed to set our completed state?
        if (WorkflowTemplate.IsChild && WorkflowTemplate.CompletesParent)
        {
            // ActivitySetComplete will then date parent once all its children are complete.
            parent.BackfillDates = true;
        }

        // The new activities are returned but not added to tree.
        return new InsertScenarioResults { NewActivities = newTree, RemoveActivities = [.. removeActivities] };
    }

    /// <summary>
    /// Numbers activities in pre-order starting at 0. Root [A, B] with A's child A1 gives A=0,
    /// A1=1, B=2.
    /// </summary>
    public virtual void UpdateTotalSequence()
    {
        var totalSequence = 0;
        UpdateTotalSequenceInternal(0, ref totalSequence);
    }

    private void UpdateTotalSequenceInternal(int ParentWorkflowActivityID, ref int TotalSequence)
    {
        if (tree.ContainsKey(ParentWorkflowActivityID))
        {
            var items = tree[ParentWorkflowActivityID];
            foreach (var item in items)
            {
                item.TotalSequence = TotalSequence;
                TotalSequence = TotalSequence + 1;
                // The counter is shared by reference, so a parent's whole subtree is numbered
                // before its next sibling.
                UpdateTotalSequenceInternal(item.IDWorkflowActivity, ref TotalSequence);
            }
        }
    }

    /// <summary>
    /// date is null unless every child is complete, and also null when there are no children.
    /// </summary>
    public class ActivityChildrenCompleteResult
    {
        public bool childrenComplete;
        public DateTime? date;
    }

    /// <summary>
    /// NewActivities is keyed by template activity ID, and RemoveActivities lists existing siblings
    /// displaced by a closing activity.
    /// </summary>
    public class InsertScenarioResults
    {
        public Dictionary<int, WorkflowActivityViewModel<TKey>> NewActivities = [];
        public WorkflowActivityViewModel<TKey>[] RemoveActivities = [];
    }
}
