/*
 * Indexes workflow activities by parent id and cascades completion when one activity is marked
 * done. BuildTree, or the first ActivitySetComplete call, fills the index through DataTree, with
 * top-level activities under key 0 and each list ordered by Sequence. ActivitySetComplete changes
 * the view models in place: it backfills earlier siblings, starts the next one, completes listed
 * and non-plugin children, and may close the parent. It recurses into each activity it completes,
 * passing the same sorted array down. The other helpers read the same index, and current-activity
 * selection is delegated to ActivityRule.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Talrenia.Workflow.ViewModels;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.Testability;

public class WorkflowActivityTree<TKey> : IWorkflowActivityTree<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Null until built. It holds the instances given to BuildTree, so completions made through
    /// ActivitySetComplete show here only when the same objects are passed in.
    /// </summary>
    private Dictionary<int, List<WorkflowActivityViewModel<TKey>>>? _tree;
    public CurrentActivityRule ActivityRule { get; set; } = new();

    /// <summary>
    /// Reads and writes ActivityRule.Mode, so assigning a new ActivityRule also changes what this
    /// property returns.
    /// </summary>
    public CurrentActivityMode ActivitySelectionMode
    {
        get => ActivityRule.Mode;
        set => ActivityRule.Mode = value;
    }

    public ParentCompletionMode ParentCompletionRule { get; set; }

    public void BuildTree(IEnumerable<WorkflowActivityViewModel<TKey>> activities)
    {
        _tree = this.DataTree(activities.ToList());
    }

    /// <summary>
    /// The tree is built from data only when it is still null, so a later call with a different
    /// array still uses the first tree for children and parent checks. Backfilled dates come from
    /// model.CompletedDate, so a model with no completion date backfills nothing.
    /// </summary>
    public void ActivitySetComplete(WorkflowActivityViewModel<TKey>[] data, WorkflowActivityViewModel<TKey> model)
    {
        if (_tree == null)
        {
            BuildTree(data);
        }

        // Used after the "BF: " prefix to mark every activity this cascade completes.
        var actName = model.ActivityTitle ?? model.Description ?? "Activity";
        WorkflowActivityViewModel<TKey> parent = null;
        // The parent is looked up before sorting, so its position in the array does not matter.
        if (model.ParentWorkflowActivityID != null)
        {
            for (int p = 0; p < data.Length; p++)
            {
                if (data[p].IDWorkflowActivity == model.ParentWorkflowActivityID)
                {
                    parent = data[p];
                    break;
                }
            }
        }
        // Sorting makes a new array, which the recursive calls also receive. The break below
        // depends on this order to reach the nearest later sibling first.
        data = data.OrderBy(d => d.Sequence).ToArray();

        // Only siblings are considered here, meaning activities with the same parent id, including
        // two top-level activities whose parent ids are both null.
        for (int i = 0; i < data.Length; i++)
        {
            WorkflowActivityViewModel<TKey> item = data[i];
            if (item.IDWorkflowActivity != model.IDWorkflowActivity
                && item.ParentWorkflowActivityID == model.ParentWorkflowActivityID)
            {
                // Backfill predecessors ONLY if they belong to plugin SIBLINGS
                if (item.Sequence < model.Sequence && item.BackfillDates && item.CompletedDate == null && model.CompletedDate != null)
                {
                    if (ShouldBackfillSibling(model, item))
                    {
                        // A skipped predecessor takes the completion date of the first completed
                        // sibling after it in sequence. The model's date is used only when there
                        // is none, so backfilled dates never run ahead of later recorded ones.
                        var fallback = data
                        .Where(a => a.CompletedDate != null && a.Sequence > item.Sequence && a.ParentWorkflowActivityID == item.ParentWorkflowActivityID)
                        .OrderBy(a => a.Sequence)
                        .FirstOrDefault();

                        // For example, with siblings at sequence 1, 2 and 3, where the model is 3
                        // completed on day 10, item 1 is open and item 2 was completed on day 5,
                        // item 1 gets day 5.
                        item.CompletedDate = fallback?.CompletedDate ?? model.CompletedDate;
                        item.CompletedBy = "BF: " + actName;
                        // Recursing gives the backfilled item its own children, Completes list and
                        // parent handling. Continue moves on to the next sibling.
                        ActivitySetComplete(data, item);
                        continue;
                    }
                }

                // Because of the break, only the nearest later sibling is looked at. It is left as
                // is if it already has a start date.
                if (item.Sequence > model.Sequence)
                {
                    if (item.StartedDate == null)
                        item.StartedDate = model.CompletedDate;
                    break;
                }
            }
        }

        // Completes lists the ids this activity closes along with itself. Activities that are
        // already completed keep their dates.
        var completes = data.Where(a => a.CompletedDate == null && model.Completes.Contains(a.IDWorkflowActivity)).OrderBy(a => a.Sequence).ToArray();
        foreach (var activity in completes)
        {
            activity.CompletedDate = model.CompletedDate;
            activity.CompletedBy = "BF: " + actName;
            ActivitySetComplete(data, activity);
        }

        // Children without a plugin template finish with the parent. Of the other children, only
        // the first one that is neither started nor completed is started, which makes it the next
        // current activity.
        if (_tree.ContainsKey(model.IDWorkflowActivity))
        {
            var children = _tree[model.IDWorkflowActivity];
            if (children != null)
            {
                bool foundCurrent = false;
                var sortedChildren = children.OrderBy(c => c.Sequence).ToList();
                for (int i = 0; i < sortedChildren.Count; i++)
                {
                    var item = sortedChildren[i];
                    if (!ShouldAutoCompleteChild(model, item))
                    {
                        if (!foundCurrent && item.CompletedDate == null && item.StartedDate == null)
                        {
                            // This will be the next current activity because no user should have set this activity to start
                            item.StartedDate = model.CompletedDate;
                            foundCurrent = true;
                        }
                    }
                    else if (item.CompletedDate == null)
                    {
                        // This activity to happen at the same time as this parent one
                        item.CompletedDate = model.CompletedDate;
                        item.CompletedBy = "BF: " + actName;
                        ActivitySetComplete(data, item);
                    }
                }
            }
        }

        // The parent is closed only when all its children in the tree are complete. It takes the
        // latest child date.
        if (parent != null && ShouldCompleteParent(parent))
        {
            ActivityChildrenCompleteResult pcomp = this.ActivityChildrenComplete(parent);
            if (pcomp.ChildrenComplete && pcomp.Date != null)
            {
                parent.CompletedDate = pcomp.Date;
                parent.CompletedBy = "BF: " + actName;
            }
        }
    }

    /// <summary>
    /// A parent that backfills always qualifies. Otherwise it qualifies only in
    /// CompletesParentTemplate mode, and only when some child's plugin template is marked both
    /// IsChild and CompletesParent.
    /// </summary>
    protected virtual bool ShouldCompleteParent(WorkflowActivityViewModel<TKey> parent)
    {
        if (parent.BackfillDates) return true;
        if (ParentCompletionRule != ParentCompletionMode.CompletesParentTemplate) return false;

        return GetChildren(parent.IDWorkflowActivity).Any(c => c.PluginWorkflowTemplate != null && c.PluginWorkflowTemplate.IsChild && c.PluginWorkflowTemplate.CompletesParent);
    }

    /// <summary>
    /// By default, any child without a plugin template id is completed with its parent. Subclasses
    /// can override this.
    /// </summary>
    public virtual bool ShouldAutoCompleteChild(IWorkflowActivity<TKey> parent, IWorkflowActivity<TKey> child)
    {
        return child.PluginWorkflowTemplateID == null;
    }

    /// <summary>
    /// By default, a sibling is backfilled only when its plugin template id equals the model's,
    /// including when both are null.
    /// </summary>
    public virtual bool ShouldBackfillSibling(IWorkflowActivity<TKey> model, IWorkflowActivity<TKey> sibling)
    {
        return sibling.PluginWorkflowTemplateID == model.PluginWorkflowTemplateID;
    }

    public Dictionary<int, List<WorkflowActivityViewModel<TKey>>> GetTree()
    {
        return _tree;
    }

    /// <summary>
    /// Returns an empty list instead of null when there is no tree or no entry, so callers such as
    /// ShouldCompleteParent can call Any without checking.
    /// </summary>
    public List<WorkflowActivityViewModel<TKey>> GetChildren(int parentActivityId)
    {
        if (_tree == null || !_tree.ContainsKey(parentActivityId))
            return new List<WorkflowActivityViewModel<TKey>>();

        return _tree[parentActivityId];
    }

    public ActivityChildrenCompleteResult ActivityChildrenComplete(IWorkflowActivity<TKey> model)
    {
        bool allComplete = true;
        DateTime? completedDate = null;

        if (_tree != null && _tree.ContainsKey(model.IDWorkflowActivity))
        {
            var children = _tree[model.IDWorkflowActivity];
            // At the first open child, completedDate is set to null and the loop stops, so an
            // incomplete result always has a null Date. For example, child dates 3, 7, 5 give 3,
            // then 7, then 7.
            for (int i = 0; i < children.Count; i++)
            {
                // When every child is complete, Date is the latest of their dates. An activity
                // with no entry in the tree reports ChildrenComplete true with a null Date.
                if (completedDate == null || children[i].CompletedDate == null || children[i].CompletedDate > completedDate)
                    completedDate = children[i].CompletedDate;
                if (children[i].CompletedDate == null)
                {
                    allComplete = false;
                    break;
                }
            }
        }

        return new ActivityChildrenCompleteResult()
        {
            ChildrenComplete = allComplete,
            Date = completedDate
        };
    }

    /// <summary>
    /// Numbers activities depth-first from 0, starting at the top-level key.
    /// </summary>
    public void UpdateTotalSequence()
    {
        if (_tree == null)
            return;

        int totalSequence = 0;
        UpdateTotalSequenceRecursive(0, ref totalSequence);
    }

    /// <summary>
    /// For example, top-level A with children A1 and A2, followed by top-level B, gives A=0, A1=1,
    /// A2=2, B=3. Activities whose parent chain does not lead back to key 0 are not numbered.
    /// </summary>
    private void UpdateTotalSequenceRecursive(int parentId, ref int totalSequence)
    {
        if (_tree == null || !_tree.ContainsKey(parentId))
            return;

        var children = _tree[parentId].OrderBy(a => a.Sequence).ToList();
        foreach (var child in children)
        {
            child.TotalSequence = totalSequence++;
            UpdateTotalSequenceRecursive(child.IDWorkflowActivity, ref totalSequence);
        }
    }

    /// <summary>
    /// Returns the first open activity, in the rule's order, that is not reported as a blocked
    /// parent. Returns null when there is none.
    /// </summary>
    public IWorkflowActivity<TKey> GetCurrentActivity<T>(ICollection<T> data) where T : IWorkflowActivity<TKey>
    {
        var blockedParentIds = ActivityRule.GetBlockedParentIds(data.Cast<IWorkflowActivity>());

        // Open activities that the rule reports as blocked parents are skipped.
        var filtered = data.Where(a =>
            !a.CompletedDate.HasValue &&
            !blockedParentIds.Contains(a.IDWorkflowActivity));

        return ActivityRule.OrderForSelection(filtered).Select(a => (IWorkflowActivity<TKey>)a).FirstOrDefault();
    }

    public bool HasOpenPluginActivity<T>(ICollection<T> data) where T : IWorkflowActivity<TKey>
    {
        return ActivityRule.HasOpenPluginActivity(data.Cast<IWorkflowActivity>());
    }

    public Dictionary<int, List<TWorkflowActivity>> DataTree<TWorkflowActivity>(IList<TWorkflowActivity> data)
        where TWorkflowActivity : IWorkflowActivity<TKey>
    {
        // Top-level activities, with no parent id, are grouped under key 0.
        var newTree = new Dictionary<int, List<TWorkflowActivity>>();
        foreach (var d in data)
        {
            // Any activity with a null parent id shares key 0 with the top-level group.
            var pid = d.ParentWorkflowActivityID ?? 0;
            if (!newTree.ContainsKey(pid)) newTree[pid] = new List<TWorkflowActivity>();
            newTree[pid].Add(d);
        }
        // Each list is sorted by Sequence, and ActivityChildrenComplete walks the lists in this
        // order.
        return newTree.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(a => a.Sequence).ToList());
    }

    /// <summary>
    /// Returns null when there is no tree, when the activity is not found among its parent's
    /// children, or when it is the last by Sequence.
    /// </summary>
    public WorkflowActivityViewModel<TKey>? GetNextSibling(WorkflowActivityViewModel<TKey> afterActivity)
    {
        if (_tree == null) return null;
        var parentId = afterActivity.ParentWorkflowActivityID ?? 0;
        if (!_tree.ContainsKey(parentId)) return null;

        var siblings = _tree[parentId].OrderBy(a => a.Sequence).ToList();
        var index = siblings.FindIndex(a => a.IDWorkflowActivity == afterActivity.IDWorkflowActivity);
        if (index >= 0 && index < siblings.Count - 1)
        {
            return siblings[index + 1];
        }
        return null;
    }
}
