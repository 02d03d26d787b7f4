/*
 * Supplies overridable rules for choosing a current workflow activity: which activities are
 * selectable, which open children block their parent, and the selection order, by ascending
 * TotalSequence.
 */
using System.Collections.Generic;
using System.Linq;
using Talrenia.Common.Models;

namespace Talrenia.Workflow
{
    public class CurrentActivityRule
    {
        public CurrentActivityMode Mode { get; set; }

        public virtual bool IsSelectable(IWorkflowActivity activity) => true;

        public virtual bool BlocksParent(IWorkflowActivity child) => true;

        public virtual IEnumerable<T> OrderForSelection<T>(IEnumerable<T> activities) where T : IWorkflowActivity =>
            activities.OrderBy(a => a.TotalSequence);

        /// <summary>
        /// True only if some activity started from a plugin template is still incomplete and also
        /// passes IsSelectable.
        /// </summary>
        public virtual bool HasOpenPluginActivity(IEnumerable<IWorkflowActivity> data)
            => data.Any(a => a.PluginWorkflowTemplateID.HasValue && !a.CompletedDate.HasValue && IsSelectable(a));

        public HashSet<int> GetBlockedParentIds(IEnumerable<IWorkflowActivity> data)
        {
            // In any other mode no parent counts as blocked, so BlocksParent is never consulted.
            if (Mode != CurrentActivityMode.SkipParentsWithOpenChildren)
                return new HashSet<int>();
            return WorkflowActivityBlocking.GetBlockedParentIds(data, BlocksParent);
        }
    }
}
