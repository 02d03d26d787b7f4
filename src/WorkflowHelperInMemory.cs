using Talrenia.Workflow.ViewModels;
using Talrenia.Common.Models;
using Talrenia.Workflow.Testability;
using WorkflowTemplateActivityData = Talrenia.Workflow.ViewModels.WorkflowTemplateActivityData;

namespace Talrenia.Workflow
{
    /// <summary>
    /// High-level wrapper around <see cref="Testability.IWorkflowActivityTree{TKey}"/> that
    /// gives access to the workflow activity data.
    /// </summary>
    /// <typeparam name="TKey">The type of the key for the workflow activity.</typeparam>
    public partial class WorkflowHelperInMemory<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// All state lives in this tree; the helper only forwards to it, so a test can inject its
        /// own tree through the second constructor.
        /// </summary>
        private readonly IWorkflowActivityTree<TKey> _activityTree;

        /// <summary>
        /// These three rules are read and written straight on the tree, so setting them here
        /// changes how the tree itself marks completion and picks activities.
        /// </summary>
        public CurrentActivityRule ActivityRule { get => _activityTree.ActivityRule; set => _activityTree.ActivityRule = value; }
        public CurrentActivityMode ActivitySelectionMode { get => _activityTree.ActivitySelectionMode; set => _activityTree.ActivitySelectionMode = value; }
        public ParentCompletionMode ParentCompletionRule { get => _activityTree.ParentCompletionRule; set => _activityTree.ParentCompletionRule = value; }

        /// <summary>
        /// Returns whatever the tree holds; call SetDataTree first or the result reflects the
        /// tree's empty or previous state.
        /// </summary>
        public Dictionary<int, List<WorkflowActivityViewModel<TKey>>> GetDataTree()
        {
            return _activityTree.GetTree();
        }

        public void SetDataTree(IList<WorkflowActivityViewModel<TKey>> data)
        {
            _activityTree.BuildTree(data);
        }

        public WorkflowHelperInMemory()
        {
            _activityTree = new WorkflowActivityTree<TKey>();
        }

        public WorkflowHelperInMemory(IWorkflowActivityTree<TKey> activityTree)
        {
            // A null tree is rejected here so that every passthrough below can call it without a
            // check.
            _activityTree = activityTree ?? throw new ArgumentNullException(nameof(activityTree));
        }

        /// <summary>
        /// Pure passthrough to <see cref="IWorkflowActivityTree{TKey}"/>.
        /// </summary>
        public virtual ActivityChildrenCompleteResult ActivityChildrenComplete(IWorkflowActivity<TKey> model)
        {
            return _activityTree.ActivityChildrenComplete(model);
        }

        /// <summary>
        /// Mark activity chain complete. Pure passthrough.
        /// </summary>
        public virtual void ActivitySetComplete(WorkflowActivityViewModel<TKey>[] data, WorkflowActivityViewModel<TKey> model)
        {
            _activityTree.ActivitySetComplete(data, model);
        }

        public virtual Dictionary<int, List<TWorkflowActivity>> DataTree<TWorkflowActivity>(IList<TWorkflowActivity> data)
        where TWorkflowActivity : IWorkflowActivity<TKey>
        {
            return _activityTree.DataTree<TWorkflowActivity>(data);
        }

        /// <summary>
        /// Converts the template activity view models into <see cref="WorkflowTemplateActivityData"/>
        /// and inserts the scenario with them.
        /// </summary>
        public virtual InsertScenarioResults<WorkflowActivityViewModel<TKey>> InsertScenario(IWorkflowTemplate WorkflowTemplate, IList<WorkflowTemplateActivityViewModel> data, IWorkflowActivity<TKey> parent, Dictionary<int, List<WorkflowActivityViewModel<TKey>>> tree, string? StatusNote = null)
        {
            // Reminder, closing, blocks and completes are copied from each view model so the
            // generic InsertScenario works on plain data; the view model itself is kept as
            // WorkflowTemplateActivity.
            var consolidated = new List<WorkflowTemplateActivityData>();
            foreach (var wta in data)
            {
                consolidated.Add(new WorkflowTemplateActivityData
                {
                    WorkflowTemplateActivity = wta,
                    ClosingActivity = wta.ClosingActivity,
                    Description = wta.Description,
                    IsReminder = wta.IsReminder,
                    RepeatingReminder = wta.RepeatingReminder,
                    Blocks = wta.Blocks,
                    Completes = wta.Completes,
                });
            }
            // An empty data list still reaches the generic overload, with an empty consolidated
            // list.
            return InsertScenario<WorkflowActivityViewModel<TKey>>(WorkflowTemplate, consolidated, parent, tree, StatusNote);
        }

        /// <summary>
        /// Builds new activities (with negative temporary ids) for the scenario's template
        /// activities and places them in the tree: a child template goes under the parent, any
        /// other template beside it, moving later siblings up to make room.
        /// </summary>
        public virtual InsertScenarioResults<TWorkflowActivity> InsertScenario<TWorkflowActivity>(IWorkflowTemplate WorkflowTemplate, IList<WorkflowTemplateActivityData> data, IWorkflowActivity<TKey> parent, Dictionary<int, List<WorkflowActivityViewModel<TKey>>> tree, string? StatusNote = null)
        where TWorkflowActivity : WorkflowActivityViewModel<TKey>, new()
        {
            int? pid = WorkflowTemplate.IsChild ? parent.IDWorkflowActivity : parent.ParentWorkflowActivityID;
            var siblings = tree != null && tree.ContainsKey(pid ?? 0) ? tree[pid ?? 0] : new List<WorkflowActivityViewModel<TKey>>();
            decimal pos = 0;
            if (WorkflowTemplate.IsChild)
            {
                // New top-level steps start one past the highest existing sibling sequence.
                foreach (var d in siblings)
                    if (d.Sequence >= pos) pos = d.Sequence + 1;
            }
            else
            {
                pos = parent.Sequence + 1;
                foreach (var d in siblings)
                    if (d.Sequence >= pos) d.Sequence += data.Count;
            }

            var result = new InsertScenarioResults<TWorkflowActivity>();
            var closingActivity = false;
            decimal max = 0;
            foreach (var item in data)
            {
                var wta = item.WorkflowTemplateActivity;
                var m = new TWorkflowActivity
                {
                    IDWorkflowActivity = tempId--,
                    ParentWorkflowActivityID = wta.ParentWorkflowActivityTemplateID,
                    WorkflowActivityTemplateID = wta.WorkflowActivityTemplateID ?? 0,
                    Description = item.Description,
                    Blocks = item.Blocks.ToList(),
                    Completes = item.Completes.ToList(),
                    Sequence = (wta.ParentWorkflowActivityTemplateID == null ? pos : 0) + wta.Sequence,
                    ClosingActivity = item.ClosingActivity,
                    IsReminder = item.IsReminder,
                    RepeatingReminder = item.RepeatingReminder,
                    BackfillDates = wta.BackfillDates,
                    EmailTemplateTitle = wta.EmailTemplateTitle,
                    HoursFrom = wta.HoursFrom,
                };
                // Only the first step starts now and carries the status note.
                if (result.NewActivities.Count == 0)
                {
                    m.StartedDate = DateTime.UtcNow;
                    m.StatusNote = StatusNote;
                }
                // Keyed by template activity id, so parent ids, Blocks and Completes (template
                // activity ids) can be mapped to the new temporary ids below.
                result.NewActivities[wta.IDWorkflowTemplateActivity] = m;
                closingActivity |= item.ClosingActivity;
            }

            foreach (var m in result.NewActivities.Values)
            {
                if (m.ParentWorkflowActivityID == null)
                {
                    m.ParentWorkflowActivityID = pid;
                    max = Math.Max(max, m.Sequence);
                }
                else
                {
                    m.ParentWorkflowActivityID = result.NewActivities[m.ParentWorkflowActivityID.Value].IDWorkflowActivity;
                }
                m.Blocks = m.Blocks.Select(b => result.NewActivities[b].IDWorkflowActivity).ToList();
                m.Completes = m.Completes.Select(c => result.NewActivities[c].IDWorkflowActivity).ToList();
                if (WorkflowTemplate.IsChild && WorkflowTemplate.BlocksParent && m.ParentWorkflowActivityID == pid)
                    m.Blocks.Add(parent.IDWorkflowActivity);
            }

            // A closing activity ends the list: existing siblings after the new steps are removed.
            if (closingActivity)
                result.RemoveActivities = siblings.Where(a => a.Sequence > max).OfType<TWorkflowActivity>().ToArray();

            // A child template that completes its parent makes the parent take its children's dates.
            if (WorkflowTemplate.IsChild && WorkflowTemplate.CompletesParent)
                parent.BackfillDates = true;

            return result;
        }

        public class InsertScenarioResults<TWorkflowActivity>
        where TWorkflowActivity : IWorkflowActivity<TKey>
        {
            /// <summary>
            /// New activities are keyed by int, which is why negative temporary IDs can stand in
            /// before the rows get real keys.
            /// </summary>
            public Dictionary<int, TWorkflowActivity> NewActivities = new Dictionary<int, TWorkflowActivity>();
            public TWorkflowActivity[] RemoveActivities = Array.Empty<TWorkflowActivity>();
        }

        /// <summary>
        /// Starts at -1, below any stored ID, so a temporary key cannot collide with a saved
        /// activity; it is per helper instance, so one helper should serve one insert session.
        /// </summary>
        private int tempId = -1;

        /// <summary>
        /// Recalculates TotalSequence via the activity tree.
        /// </summary>
        public virtual void UpdateTotalSequence()
        {
            _activityTree.UpdateTotalSequence();
        }

        /// <summary>
        /// Find the next activity a user should work on. Order:
        ///   1) the first open plugin activity;
        ///   2) the first valid candidate per <see cref="CurrentActivityRule"/> ordering;
        ///   3) fallback: the highest-ID activity in the list.
        /// </summary>
        public virtual IWorkflowActivity<TKey> GetCurrentActivity<T>(ICollection<T> data)
            where T : WorkflowActivityViewModel<TKey>
        {
            // An open activity with a plugin template wins, even over blocked activities, because
            // no other filter is applied before this check.
            IWorkflowActivity<TKey>? currentActivity = data.Where(x => x.PluginWorkflowTemplate != null && x.CompletedDate == null && x.SkippedDate == null).FirstOrDefault();

            if (currentActivity != null)
                return currentActivity;

            // Parents reported as blocked by the rule are skipped.
            var blockedParentIds = this.ActivityRule.GetBlockedParentIds(data.Cast<IWorkflowActivity>());

            // Filter to active, valid candidates (skip clean closing activities)
            var candidates = data.Where(activity => activity.ActivateSchedule()
                && !(activity.ClosingActivity && activity.CompletedDate != null)
                && (activity.SkippedDate == null || activity.SkippedDateDisabled)
                && !blockedParentIds.Contains(activity.IDWorkflowActivity));

            //The order dependes on the current activity rule
            currentActivity = ActivityRule.OrderForSelection(candidates).Select(x => (IWorkflowActivity<TKey>)x).FirstOrDefault();

            // With no candidate the highest IDWorkflowActivity is returned whatever its state; an
            // empty collection makes this null despite the non-null return type.
            if (currentActivity == null)
            {
                currentActivity = data.OrderByDescending(x => x.IDWorkflowActivity).FirstOrDefault();
            }

            return currentActivity;
        }

        /// <summary>
        /// True if the activity tree reports an open plugin activity.
        /// </summary>
        public virtual bool HasOpenPluginActivity<T>(ICollection<T> data) where T : IWorkflowActivity<TKey>
        {
            return _activityTree.HasOpenPluginActivity(data);
        }
    }
}
