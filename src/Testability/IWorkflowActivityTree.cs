using Talrenia.Common.Models;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow.Testability;

/// <summary>
/// Pure calculation interface for workflow activity tree operations.
/// 
/// BuildTree accepts IEnumerable&lt;WorkflowActivityViewModel&lt;TKey&gt;&gt;
/// (no DI lookup — template activity is pre-resolved on each view model).
/// </summary>
public interface IWorkflowActivityTree<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// These three settings switch the tree's behavior while it is running. Changing them between
    /// calls changes what GetCurrentActivity and ActivitySetComplete produce.
    /// </summary>
    CurrentActivityRule ActivityRule { get; set; }
    CurrentActivityMode ActivitySelectionMode { get; set; }
    ParentCompletionMode ParentCompletionRule { get; set; }

    /// <summary>
    /// Populates the parent/child tree from view models that already have their
    /// Template hydrated (no WorkflowActivityViewModel construction needed).
    /// </summary>
    void BuildTree(IEnumerable<WorkflowActivityViewModel<TKey>> activities);

    /// <summary>
    /// data is the full set of activities and model is the one being completed. Parents and
    /// siblings may be updated according to ParentCompletionRule.
    /// </summary>
    void ActivitySetComplete(WorkflowActivityViewModel<TKey>[] data, WorkflowActivityViewModel<TKey> model);

    bool ShouldAutoCompleteChild(IWorkflowActivity<TKey> parent, IWorkflowActivity<TKey> child);

    bool ShouldBackfillSibling(IWorkflowActivity<TKey> model, IWorkflowActivity<TKey> sibling);

    /// <summary>
    /// The key is an integer id mapped to a child list. This call reflects the state of the last
    /// BuildTree.
    /// </summary>
    Dictionary<int, List<WorkflowActivityViewModel<TKey>>> GetTree();

    List<WorkflowActivityViewModel<TKey>> GetChildren(int parentActivityId);

    ActivityChildrenCompleteResult ActivityChildrenComplete(IWorkflowActivity<TKey> model);

    IWorkflowActivity<TKey>? GetCurrentActivity<T>(ICollection<T> data) where T : IWorkflowActivity<TKey>;

    bool HasOpenPluginActivity<T>(ICollection<T> data) where T : IWorkflowActivity<TKey>;

    /// <summary>
    /// Call this after the tree is built or changed, so the sequence order matches the tree
    /// structure.
    /// </summary>
    void UpdateTotalSequence();

    Dictionary<int, List<TWorkflowActivity>> DataTree<TWorkflowActivity>(IList<TWorkflowActivity> data)
        where TWorkflowActivity : IWorkflowActivity<TKey>;

    /// <summary>
    /// Returns the next logical sibling after the given activity.
    /// </summary>
    WorkflowActivityViewModel<TKey>? GetNextSibling(WorkflowActivityViewModel<TKey> afterActivity);
}
