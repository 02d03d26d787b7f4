/*
 * Collects the IDs of parent activities that still have an incomplete child, optionally letting a
 * predicate decide which children count.
 */
using System;
using System.Collections.Generic;
using Talrenia.Common.Models;

namespace Talrenia.Workflow
{
    public static class WorkflowActivityBlocking
    {
        public static HashSet<int> GetBlockedParentIds(IEnumerable<IWorkflowActivity> data)
            => GetBlockedParentIds(data, _ => true);

        public static HashSet<int> GetBlockedParentIds(IEnumerable<IWorkflowActivity> data,
            Func<IWorkflowActivity, bool> blocksParent)
        {
            var blocked = new HashSet<int>();
            foreach (var child in data)
            {
                // Only open children that have a parent count; two open children of parent 3 add 3
                // once.
                if (!child.CompletedDate.HasValue && child.ParentWorkflowActivityID.HasValue && blocksParent(child))
                    blocked.Add(child.ParentWorkflowActivityID.Value);
            }
            return blocked;
        }
    }
}
