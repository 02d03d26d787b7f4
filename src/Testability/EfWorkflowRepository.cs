/*
 * Stores and loads workflows, their activities and template data through the database context
 * given at construction. Lookups by id or code return the first match or null. Activity lists come
 * back ordered by TotalSequence, and template activities come back ordered by Sequence with their
 * activity templates loaded in the same query. UpdateWorkflowAsync and SaveActivitiesAsync only
 * flush what the context already tracks, so callers must change entities loaded through this same
 * context. Every removal of activities first passes the loaded rows to
 * ActivityReferences.ClearAsync, then removes them and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Helpers;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.Testability;

/// <summary>
/// Entity Framework implementation of IWorkflowRepository
/// </summary>
/// <typeparam name="TKey">The workflow key type</typeparam>
public class EfWorkflowRepository<TKey> : IWorkflowRepository<TKey>
    where TKey : struct, IEquatable<TKey>
{
    private readonly IWorkflowDbContext<TKey> _db;
    /// <summary>
    /// Left null by the single-argument constructor, or when null is passed, and filled on first
    /// use by ActivityReferences.
    /// </summary>
    private IWorkflowActivityReferences<TKey> _activityReferences;

    public EfWorkflowRepository(IWorkflowDbContext<TKey> db)
    {
        // A null context is rejected here, so every member can use _db without checking it.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public EfWorkflowRepository(IWorkflowDbContext<TKey> db, IWorkflowActivityReferences<TKey> activityReferences)
        : this(db)
    {
        _activityReferences = activityReferences;
    }

    /// <summary>
    /// References cleared before activities are removed. Defaults to
    /// WorkflowActivityReferences; can be overridden by subclasses.
    /// </summary>
    protected virtual IWorkflowActivityReferences<TKey> ActivityReferences
        => _activityReferences ??= new WorkflowActivityReferences<TKey>(_db);

    #region IWorkflowRepository Implementation

    public async Task<IWorkflow<TKey>> GetWorkflowAsync(int workflowId, CancellationToken cancellationToken = default)
    {
        return await _db.Workflow
            .Where(w => w.IDWorkflow == workflowId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<int> CreateWorkflowAsync(IWorkflow<TKey> workflow, CancellationToken cancellationToken = default)
    {
        _db.Workflow.Add(workflow);
        await _db.SaveChangesAsync(cancellationToken);
        // The id is read only after the save, because a store-generated key is set on the entity
        // during SaveChangesAsync and would still hold its default before.
        return workflow.IDWorkflow;
    }

    /// <summary>
    /// The argument is not attached or inspected; only changes to entities the context already
    /// tracks are written.
    /// </summary>
    public async Task UpdateWorkflowAsync(IWorkflow<TKey> workflow, CancellationToken cancellationToken = default)
    {
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteWorkflowAsync(int workflowId, CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowAsync(workflowId, cancellationToken);
        // An unknown id makes the delete a silent no-op rather than an error.
        if (workflow != null)
        {
            // First delete all activities associated with this workflow
            var activities = await GetActivitiesAsync(workflowId, cancellationToken);

            // ClearAsync receives the same loaded list that is removed below, so it sees exactly
            // the rows being deleted.
            await ActivityReferences.ClearAsync(activities);

            foreach (var activity in activities)
            {
                _db.WorkflowActivity.Remove(activity);
            }

            // Then delete the workflow
            _db.Workflow.Remove(workflow);
            // One SaveChangesAsync commits the activity removals and the workflow removal
            // together, so a failure leaves neither half applied.
            await _db.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<IList<IWorkflowActivity<TKey>>> GetActivitiesAsync(int workflowId, CancellationToken cancellationToken = default)
    {
        var activities = await _db.WorkflowActivity
            .Where(a => a.WorkflowID == workflowId)
            .OrderBy(a => a.TotalSequence)
            .ToListAsync(cancellationToken);

        // Converts the tracked entity list into a new list of the interface type without copying
        // the entities.
        return activities.Cast<IWorkflowActivity<TKey>>().ToList();
    }

    public async Task<IWorkflowActivity<TKey>> GetActivityAsync(int activityId, CancellationToken cancellationToken = default)
    {
        return await _db.WorkflowActivity
            .Where(a => a.IDWorkflowActivity == activityId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Like UpdateWorkflowAsync, the list is ignored, and only the tracked state of the given
    /// activities gets saved.
    /// </summary>
    public async Task SaveActivitiesAsync(IEnumerable<IWorkflowActivity<TKey>> activities, CancellationToken cancellationToken = default)
    {
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task AddActivitiesAsync(IEnumerable<IWorkflowActivity<TKey>> activities, CancellationToken cancellationToken = default)
    {
        // Every activity is staged first and then saved in one call; an empty sequence still calls
        // SaveChangesAsync, which writes nothing.
        foreach (var activity in activities)
        {
            _db.WorkflowActivity.Add(activity);
        }
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveActivitiesAsync(IEnumerable<int> activityIds, CancellationToken cancellationToken = default)
    {
        // The set drops duplicate ids, so passing 5, 5, 7 loads and removes two activities; ids
        // with no row are skipped.
        var idsSet = activityIds.ToHashSet();

        var activities = await _db.WorkflowActivity
            .Where(a => idsSet.Contains(a.IDWorkflowActivity))
            .ToListAsync(cancellationToken);

        await ActivityReferences.ClearAsync(activities);

        foreach (var activity in activities)
        {
            _db.WorkflowActivity.Remove(activity);
        }
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IWorkflowTemplate> GetTemplateAsync(int templateId, CancellationToken cancellationToken = default)
    {
        return await _db.WorkflowTemplate
            .Where(t => t.IDWorkflowTemplate == templateId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IWorkflowTemplate> GetTemplateByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        return await _db.WorkflowTemplate
            .Where(t => t.Code == code)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IList<WorkflowTemplateActivityData>> GetTemplateActivitiesAsync(int templateId, CancellationToken cancellationToken = default)
    {
        var templateActivities = await _db.WorkflowTemplateActivity
            .Where(ta => ta.WorkflowTemplateID == templateId)
            .Include(ta => ta.WorkflowActivityTemplate)
            .OrderBy(ta => ta.Sequence)
            .ToListAsync(cancellationToken);

        // Rows whose activity template did not load are dropped, so with sequences 1, 2 and 3
        // where 2 has no template, the result holds 1 and 3 in that order.
        return templateActivities
            .Where(ta => ta.WorkflowActivityTemplate != null)
            .Select(ta => new WorkflowTemplateActivityData
            {
                TemplateActivity = ta,
                ActivityTemplate = ta.WorkflowActivityTemplate
            })
            .ToList();
    }

    public async Task<IList<IWorkflowTemplateWorkflowTemplateActivityBlockingLink>> GetBlockingLinksAsync(IEnumerable<int> templateActivityIds, CancellationToken cancellationToken = default)
    {
        // Links are matched on the template-activity id alone, so links for those ids are returned
        // whichever template they belong to.
        var idsSet = templateActivityIds.ToHashSet();

        var links = await _db.WorkflowTemplateWorkflowTemplateActivityBlockingLink
            .Where(l => idsSet.Contains(l.WorkflowTemplateActivityID))
            .ToListAsync(cancellationToken);

        return links.Cast<IWorkflowTemplateWorkflowTemplateActivityBlockingLink>().ToList();
    }

    public async Task<IList<IWorkflowTemplateWorkflowTemplateActivityCompletionLink>> GetCompletionLinksAsync(IEnumerable<int> templateActivityIds, CancellationToken cancellationToken = default)
    {
        var idsSet = templateActivityIds.ToHashSet();

        var links = await _db.WorkflowTemplateWorkflowTemplateActivityCompletionLink
            .Where(l => idsSet.Contains(l.WorkflowTemplateActivityID))
            .ToListAsync(cancellationToken);

        return links.Cast<IWorkflowTemplateWorkflowTemplateActivityCompletionLink>().ToList();
    }

    /// <summary>
    /// Returns the number of entity states written by the context, which is zero when nothing
    /// tracked has changed.
    /// </summary>
    public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return await _db.SaveChangesAsync(cancellationToken);
    }

    public IWorkflow<TKey> NewWorkflow()
    {
        // The new instance is not saved here, and it reaches the database only through
        // CreateWorkflowAsync.
        return _db.Workflow.New();
    }

    public IWorkflowActivity<TKey> NewActivity()
    {
        return _db.WorkflowActivity.New();
    }

    #endregion
}
