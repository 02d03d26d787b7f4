/*
 * Declares the data access the workflow engine relies on. It covers loading, creating, updating
 * and deleting a workflow; reading and writing its activities; and reading templates with their
 * activity rows and their blocking and completion links. It also commits pending changes and
 * creates blank entities. Workflows, activities and templates are addressed by int id, while TKey
 * parameterizes the entity interfaces.
 */
using Talrenia.Common.Models;

namespace Talrenia.Workflow.Testability;

/// <summary>
/// Narrow data access interface for workflow operations.
///
/// Intentionally scoped to exactly the methods the workflow service uses, so that
/// it can be instantiated in tests with a stub/fake that carries no
/// DbSet, Context, or Connection state.
/// </summary>
public interface IWorkflowRepository<TKey> where TKey : struct, IEquatable<TKey>
{
    // ── Workflow CRUD ──────────────────────────────────────────────────────
    Task<IWorkflow<TKey>?>           GetWorkflowAsync(int workflowId, CancellationToken cancellationToken = default);
    Task<int>                        CreateWorkflowAsync(IWorkflow<TKey> workflow, CancellationToken cancellationToken = default);
    Task                             UpdateWorkflowAsync(IWorkflow<TKey> workflow, CancellationToken cancellationToken = default);
    Task                             DeleteWorkflowAsync(int workflowId, CancellationToken cancellationToken = default);

    // ── Activity queries ───────────────────────────────────────────────────
    Task<IList<IWorkflowActivity<TKey>>> GetActivitiesAsync(int workflowId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result type is nullable, as for workflows and templates, so callers must be ready for
    /// null before using it.
    /// </summary>
    Task<IWorkflowActivity<TKey>?>       GetActivityAsync(int activityId, CancellationToken cancellationToken = default);

    // ── Activity mutations ─────────────────────────────────────────────────
    Task SaveActivitiesAsync(IEnumerable<IWorkflowActivity<TKey>> activities, CancellationToken cancellationToken = default);
    Task AddActivitiesAsync(IEnumerable<IWorkflowActivity<TKey>> activities, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removal takes activity ids, unlike save and add, which take the activity objects themselves.
    /// </summary>
    Task RemoveActivitiesAsync(IEnumerable<int> activityIds, CancellationToken cancellationToken = default);

    // ── Template queries ───────────────────────────────────────────────────
    Task<IWorkflowTemplate?>                                              GetTemplateAsync(int templateId, CancellationToken cancellationToken = default);
    Task<IWorkflowTemplate?>                                              GetTemplateByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<IList<WorkflowTemplateActivityData>>                             GetTemplateActivitiesAsync(int templateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both link queries take a whole set of template activity ids, so the links for every activity
    /// of a template can be read in one call rather than one call per activity.
    /// </summary>
    Task<IList<IWorkflowTemplateWorkflowTemplateActivityBlockingLink>>    GetBlockingLinksAsync(IEnumerable<int> templateActivityIds, CancellationToken cancellationToken = default);
    Task<IList<IWorkflowTemplateWorkflowTemplateActivityCompletionLink>>  GetCompletionLinksAsync(IEnumerable<int> templateActivityIds, CancellationToken cancellationToken = default);

    // ── DB persistence ─────────────────────────────────────────────────────
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);

    // ── Entity factories ───────────────────────────────────────────────────
    IWorkflow<TKey>         NewWorkflow();
    /// <summary>
    /// These factories let the engine create empty workflow and activity objects through the
    /// interfaces without referring to concrete entity types.
    /// </summary>
    IWorkflowActivity<TKey> NewActivity();
}
