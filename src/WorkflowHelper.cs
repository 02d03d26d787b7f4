/*
 * Holds the core operations of the workflow engine, all working against the shared db context.
 * Activity due dates are computed by adding template hours to a base date. Completion is judged
 * from activity CompletedDate values plus template ClosingActivity flags. Several methods only
 * change tracked entities and rely on a later SaveChanges; they return early when
 * AllowsActivityUpdates rejects the workflow. Plugin insertion can set a workflow to "Paused", and
 * ResumeWorkflowAsync then shifts estimated dates through an IEstimationCalculator resolved from
 * serviceProvider. CopyWorkflowTemplate saves the new template first so that its generated key can
 * feed raw SQL inserts.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using IWorkflowActivity = Talrenia.Common.Models.IWorkflowActivity;
using IWorkflowActivityTemplate = Talrenia.Common.Models.IWorkflowActivityTemplate;
using IWorkflow = Talrenia.Common.Models.IWorkflow;
using Talrenia.Common.Models;

namespace Talrenia.Workflow;

/// <summary>
/// Main class for all Workflow plugin operations
/// </summary>
public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Data model for all three tables process together
    /// </summary>
    public class WorkflowData
    {
        public IWorkflow<TKey> Workflow { get; set; }
        public IWorkflowActivity<TKey> WorkflowActivity { get; set; }
        public IWorkflowActivityTemplate WorkflowActivityTemplate { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null until a caller assigns it.
        /// </summary>
        public IWorkflowTemplate PluginWorkflowTemplate { get; set; }

        /// <summary>
        /// Bundles one activity with its workflow and activity template so that they can be passed
        /// around together.
        /// </summary>
        public WorkflowData(IWorkflow<TKey> workflow, IWorkflowActivity<TKey> workflowActivity, IWorkflowActivityTemplate workflowActivityTemplate)
        {
            Workflow = workflow;
            WorkflowActivity = workflowActivity;
            WorkflowActivityTemplate = workflowActivityTemplate;
        }
    }

    /// <summary>
    /// Carries the computed date together with the base it came from, so that callers can see which
    /// starting point produced the estimate.
    /// </summary>
    public class CalculateEstimatedDateResult
    {
        /// <summary>
        /// Nullable in the type, but the base CalculateEstimatedDate always fills it; overrides may
        /// leave it null.
        /// </summary>
        public DateTime? EstimatedDate { get; set; }
        /// <summary>
        /// Echoes the baseDate argument unchanged.
        /// </summary>
        public DateTime BaseDate { get; set; }
    }

    /// <summary>
    /// Calculates the estimated completion date for an activity based on:
    /// - The base date (completed date for terminating activities, or previous activity's estimated date for chained activities)
    /// - The workflow activity template hours
    /// Children with equal HoursFrom share the same EstimatedDate — that's when they can start in parallel.
    /// </summary>
    /// <param name="baseDate">The base date to calculate from (typically CompletedDate of the triggering activity or EstimatedDate of the parent activity, or some other workflow date such as ScheduledDate)</param>
    /// <param name="workflow">The workflow (not used in base, available for plugins that need it)</param>
    /// <param name="workflowActivityTemplate">The activity template</param>
    /// <param name="workflowTemplateActivity">The template activity definition</param>
    /// <param name="workflowActivity">The actual activity being created</param>
    /// <returns>CalculateEstimatedDateResult with the calculated date</returns>
    public virtual Task<CalculateEstimatedDateResult> CalculateEstimatedDate(DateTime baseDate, IWorkflow<TKey> workflow, IWorkflowActivityTemplate workflowActivityTemplate, IWorkflowTemplateActivity workflowTemplateActivity, IWorkflowActivity workflowActivity)
    {
        // The estimate is the base plus HoursFrom, so a base of 08:00 with HoursFrom 24 gives
        // 08:00 the next day. A negative HoursFrom moves the estimate earlier, and HoursFrom 0
        // returns the base itself; workflow and workflowActivity are ignored here.
        var result = new CalculateEstimatedDateResult
        {
            BaseDate = baseDate,
            EstimatedDate = baseDate.AddHours(workflowTemplateActivity.HoursFrom)
        };
        // Logged at Information level even though the message is tagged as debug output.
        Logger?.LogInformation("[DEBUG] BASE CalculateEstimatedDate: Returning EstimatedDate={EstimatedDate} (baseDate + {HoursFrom} hours)", result.EstimatedDate, workflowTemplateActivity.HoursFrom);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Marks an activity as not complete.
    /// </summary>
    /// <param name="IDWorkflow">Workflow ID</param>
    /// <param name="IDWorkflowActivityTemplate">Workflow Activity Template ID</param>
    public virtual async Task UncompleteActivity(int IDWorkflow, int IDWorkflowActivityTemplate)
    {
        // FirstAsync throws InvalidOperationException when no activity of this workflow uses the
        // template. With no ordering, if several match, whichever row the query yields first is
        // used.
        var thisActivity = await db.WorkflowActivity
                                .Where(a => a.IDWorkflow == IDWorkflow && a.IDWorkflowActivityTemplate == IDWorkflowActivityTemplate)
                                .FirstAsync();

        // When the workflow does not allow updates, the activity is left untouched and the call
        // returns silently.
        if (!AllowsActivityUpdates(thisActivity.Workflow))
        {
            return;
        }

        // This only changes the tracked entity; it reaches the database when the context is saved.
        thisActivity.CompletedDate = null;
    }

    /// <summary>
    /// Determines if a workflow is completed by checking:
    /// 1. Closing activities completed rule: At least one terminating activity has been completed, or 
    /// 2. Explicit activity rule: All activities have completed.
    /// For view models containing at least the closing activity and completed date fields
    /// </summary>
    /// <param name="Activities">The activities in the workflow (view models with CompletedDate and ClosingActivity properties)</param>
    /// <returns>True if the workflow is considered complete</returns>
    public virtual bool IsWorkflowCompleteVM(List<ViewModels.WorkflowActivityViewModel<TKey>> Activities)
    {
        var result = false;

        // Any single completed closing activity is enough, whatever the state of the others.
        var closingActivitiesCompleted = Activities.Where(activity => activity.ClosingActivity && activity.CompletedDate != null).Any();  // closing activity rule.
        // On an empty list this is true, so the method returns true for a workflow with no
        // activities; for example, activities [done, open] with no closing flag give false, and
        // [done, done] give true.
        var allActivitiesCompleted = !Activities.Where(activity => activity.CompletedDate == null).Any();  // explicit activity rule.

        if (closingActivitiesCompleted || allActivitiesCompleted)
        {
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Determines if a RunTime workflow is completed by checking:
    /// 1. Closing activities completed: At least one terminating activity has been completed, or 
    /// 2. Explicit activity rule: All activities have completed.
    /// For RunTime models containing at least the closing activity and completed date fields
    /// </summary>
    /// <param name="Activities">The activities in the workflow (RunTime models with CompletedDate; ClosingActivity comes from their templates)</param>
    /// <returns>True if the workflow is considered complete</returns>
    public virtual async Task<bool> IsWorkflowComplete(List<IWorkflowActivity<TKey>> Activities)
    {
        var AreActivitiesComplete = false;

        // look up all activity templates (if any given) based on activities
        var ids = Activities.Select(a => a.IDWorkflowActivityTemplate).Distinct().ToList();
        // The distinct template IDs become one query, so the templates are fetched in a single
        // round trip rather than once per activity.
        var templates = await db.WorkflowActivityTemplate.Where(a => ids.Contains(a.IDWorkflowActivityTemplate)).ToListAsync();
        // This is an inner join, so an activity whose template ID matches no loaded template
        // cannot satisfy the closing rule, though it still counts for the all-completed rule
        // below.
        var closingActivitiesCompleted = Activities.Join(templates, activity => activity.IDWorkflowActivityTemplate, template => template.IDWorkflowActivityTemplate,
                                                        (activity, template) => new { activity, template })
                                                    .Where(a => a.template.ClosingActivity && a.activity.CompletedDate != null)
                                                    .Select(a => a.activity)
                                                    .Any();  // closing activity rule.
        // As in IsWorkflowCompleteVM, an empty list yields true.
        var allActivitiesCompleted = !Activities.Where(activity => activity.CompletedDate == null).Any();  // explicit activity rule.

        if (closingActivitiesCompleted || allActivitiesCompleted)
        {
            AreActivitiesComplete = true;
        }

        return AreActivitiesComplete;
    }

    /// <summary>
    /// Completes the current activity in a workflow based on its estimated completion date.
    /// The current activity can be changed by changing its estimated date.
    /// The current activity is the earliest uncompleted activity by estimated date, unless there is a Sequence value when all have the same estimated date.
    /// </summary>
    public virtual async Task CompleteCurrentActivity(IWorkflow<TKey> Workflow)
    {
        // Picks the uncompleted activity with the earliest EstimatedDate;
        // WorkflowActivityTemplateSequence only breaks ties between equal dates. FirstAsync throws
        // when every activity is already complete.
        var thisActivity = await db.WorkflowActivity
                .Where(a => (a.IDWorkflow == Workflow.IDWorkflow && a.CompletedDate == null))
                .OrderBy(a => a.EstimatedDate)
                .ThenBy(a => a.WorkflowActivityTemplateSequence)
                .FirstAsync();
        // Uses local time from DateTime.Now and changes only the tracked entity; no
        // AllowsActivityUpdates check is made in this method.
        thisActivity.CompletedDate = DateTime.Now;
    }

    /// <summary>
    /// Set all activities in a given workflow to completed with the same completed date.
    /// This is an explict way to wrap up the workflow even if not all activities are complete.
    /// </summary>
    /// <param name="Workflow">Workflow</param>
    public virtual async Task CompleteAllActivities(IWorkflow<TKey> Workflow)
    {
        // A workflow that does not allow updates keeps its activities as they are.
        if (!AllowsActivityUpdates(Workflow))
        {
            return;
        }

        // Already completed activities are filtered out, so their original CompletedDate is kept.
        // Each remaining tracked entity gets DateTime.Now as it is enumerated.
        await db.WorkflowActivity
            .Where(a => (a.IDWorkflow == Workflow.IDWorkflow && a.CompletedDate == null))
            .ForEachAsync(a => a.CompletedDate = DateTime.Now);
    }

    /// <summary>
    /// Updates the Workflow status for a given Workflow.
    /// </summary>
    /// <param name="IDWorkflow">Workflow ID</param>
    /// <param name="Status">Status</param>
    public virtual async Task UpdateScenarioStatus(int IDWorkflow, string Status)
    {
        // FirstAsync throws InvalidOperationException when no workflow has this ID, so a missing
        // workflow never reaches the checks below.
        var thisWorkflow = await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstAsync();

        if (!AllowsActivityUpdates(thisWorkflow))
        {
            return;
        }

        // Any string is accepted as the new status; no transition rule is applied here.
        if (thisWorkflow != null) { thisWorkflow.WorkflowStatusSys = Status; } else { return; }
    }

    /// <summary>
    /// Completes a workflow by setting the workflow to a "Completed" status and a CompletedDate.
    /// </summary>
    /// <param name="IDWorkflow">Workflow ID</param>
    /// <param name="CompletedDate">The completed date to set</param>
    public virtual async Task CompleteScenario(int IDWorkflow, DateTime? CompletedDate)
    {
        // Throws when the workflow ID is unknown.
        var Workflow = await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstAsync();


        if (!AllowsActivityUpdates(Workflow))
        {
            return;
        }

        // Only an "Active" workflow moves to "Completed"; a "Paused" or already "Completed"
        // workflow keeps its status and CompletedDate. A null CompletedDate argument is stored as
        // null.
        if (Workflow.WorkflowStatusSys == "Active")
        {
            Workflow.WorkflowStatusSys = "Completed";
            Workflow.CompletedDate = CompletedDate;
        }
    }

    /// <summary>
    /// Returns a list of WorkflowActivity that match the ActivityTemplateIDs list and are associated with a specific workflow and table/record.
    /// </summary>
    /// <param name="RecordID">PrimaryKey for TableName (TableName is the String version of the table.TableName associated with this workflow Template chain)</param>
    /// <param name="TableName">The String version of the table.TableName associated with this workflow Template chain</param>
    /// <param name="ActivityTemplateIDs">List of ActivityTemplateIDs to return, these are any of the activities associated with this Template chain</param>
    public virtual async Task<List<IWorkflowActivity<TKey>>> GetActivities(int RecordID, string TableName, List<int> ActivityTemplateIDs)
    {
        // The workflow is found by record key plus the table name reached through the Table
        // navigation; FirstAsync throws when none matches, and only the first match is used if
        // several do.
        var thisWorkflow = await db.Workflow.Where(a => (a.IDRecord == RecordID && a.Table.TableName == TableName)).FirstAsync();
        
        // Filtering happens in memory over the WorkflowActivity navigation collection. Activities
        // without a template ID are excluded, and an empty ActivityTemplateIDs list returns an
        // empty list.
        var Activities = thisWorkflow.WorkflowActivity.Where(a => a.IDWorkflowActivityTemplate.HasValue && ActivityTemplateIDs.Contains(a.IDWorkflowActivityTemplate.Value)).ToList();
        return Activities;
    }

    /// <summary>
    /// Copies a workflow template, including its activity templates, to create a new workflow template.
    /// </summary>
    /// <param name="WorkflowTemplateID">ID of the workflow template to copy</param>
    /// <param name="NewCode">Code of the new workflow template</param>
    /// <param name="NewDescription">Description of the new workflow template</param>
    /// <returns>The ID of the newly created workflow template</returns>
    public virtual async Task<int> CopyWorkflowTemplate(int WorkflowTemplateID, string NewCode, string NewDescription)
    {
        int result = 0;

        // FirstAsync throws when the source template does not exist, before anything is added.
        var workflowTemplate = await db.WorkflowTemplate.FirstAsync(a => a.IDWorkflowTemplate == WorkflowTemplateID);

        // create new template
        var newTemplate = db.WorkflowTemplate.Add(
            new TalreniaWorkflow.Data.WorkflowTemplate()
            {
                Code = NewCode,
                Description = NewDescription,
                Disabled = false
            });
        // The save must come first so that the generated IDWorkflowTemplate is on
        // newTemplate.Entity, because the raw SQL inserts that follow take it as a parameter.
        // Those inserts go straight to the database and bypass the change tracker.
        await db.SaveChangesAsync();

        // copy activity templates from old to new
        await db.Database.ExecuteSqlRawAsync(@"INSERT INTO dbo.Template_WorkflowActivityTemplate (IDWorkflowTemplate, Code, Description, ActivityDate, ActualTiming, ClosingActivity, Instructions, RelatedLinksKey, UploadRequired)
                                                SELECT {1} AS IDWorkflowTemplate, Code, Description, ActivityDate, ActualTiming, 0 AS ClosingActivity, Instructions, RelatedLinksKey, UploadRequired
                                                FROM dbo.Template_WorkflowActivityTemplate
                                                WHERE IDWorkflowTemplate = {0}", WorkflowTemplateID, newTemplate.Entity.IDWorkflowTemplate);

        // copy activity template timings from old to new
        await db.Database.ExecuteSqlRawAsync(@"INSERT INTO dbo.Template_WorkflowTemplateActivity (IDParentWorkflowTemplate, IDParentWorkflowActivityTemplate, IDWorkflowTemplate, IDWorkflowActivityTemplate, Sequence, HoursFrom, HoursTo)
                                                SELECT (
                                                        SELECT IDWorkflowTemplate 
                                                        FROM Template_WorkflowActivityTemplate 
                                                        WHERE Template_WorkflowActivityTemplate.IDWorkflowActivityTemplate = Template_WorkflowActivityTemplate_Parent.IDWorkflowActivityTemplate) AS IDParentWorkflowTemplate, 
	                                                Template_WorkflowActivityTemplate_Parent.IDWorkflowActivityTemplate AS IDParentWorkflowActivityTemplate, 
	                                                Template_WorkflowActivityTemplate_Parent.IDWorkflowTemplate,
	                                                Template_WorkflowActivityTemplate.IDWorkflowActivityTemplate,
	                                                Template_WorkflowTemplateActivity.Sequence,
	                                                Template_WorkflowTemplateActivity.HoursFrom,
	                                                Template_WorkflowTemplateActivity.HoursTo
                                                FROM Template_WorkflowTemplateActivity INNER JOIN Template_WorkflowActivityTemplate 
	                                                on Template_WorkflowTemplateActivity.IDWorkflowActivityTemplate = Template_WorkflowActivityTemplate.IDWorkflowActivityTemplate INNER JOIN Template_WorkflowActivityTemplate AS Template_WorkflowActivityTemplate_Parent 
	                                                on Template_WorkflowTemplateActivity.IDParentWorkflowActivityTemplate = Template_WorkflowActivityTemplate_Parent.IDWorkflowActivityTemplate

                                                WHERE Template_WorkflowActivityTemplate_Parent.IDWorkflowTemplate = {0}
                                                ", WorkflowTemplateID, newTemplate.Entity.IDWorkflowTemplate);

        // The returned ID is the key generated by the earlier save. In the copied activity
        // template rows, ClosingActivity is written as 0 whatever the source value, so the copy
        // starts with no closing activities.
        result = newTemplate.Entity.IDWorkflowTemplate;
        return result;
    }

    /// <summary>
    /// Retrieves parent activity by sequence.
    /// </summary>
    /// <param name="workflowActivities">The workflow activities.</param>
    /// <param name="templateActivities">The template activities.</param>
    /// <returns>WorkflowActivityViewModel.</returns>
    public virtual IWorkflowActivity<TKey> GetParentActivityBySequence(List<ViewModels.WorkflowActivityViewModel<TKey>> workflowActivities, ViewModels.WorkflowTemplateActivityViewModel[] templateActivities)
    {
        // Template activities are ordered by Sequence, but the comparison below uses the
        // WorkflowActivityTemplateSequence of that first entry.
        var firstTemplateActivity = templateActivities.OrderBy(a => a.Sequence).FirstOrDefault();

        // An empty template array gives null, whatever the workflow activities are.
        if (firstTemplateActivity != null)
        {
            // This is the fallback when no root activity qualifies; it is null when
            // workflowActivities is empty.
            var parent = workflowActivities.FirstOrDefault();

            // Only root activities are considered, in list order, so the caller's ordering decides
            // the result.
            foreach (var item in workflowActivities.Where(a => a.ParentWorkflowActivityID == null))
            {
                // The loop stops at the first root whose sequence is above the threshold. For
                // example, roots with sequences 1, 2, 5 and a threshold of 3 stop at 5, leaving
                // the activity with sequence 2 as parent.
                if (item.WorkflowActivityTemplateSequence > firstTemplateActivity.WorkflowActivityTemplateSequence)
                {
                    break;
                }

                // Keeps the last root seen at or below the threshold; equal sequences also
                // qualify.
                parent = item;

            }

            // When the very first root is already above the threshold, the fallback first list
            // element is returned, which may be a non-root activity.
            return parent;
        }

        // Reached only when templateActivities is empty.
        return null;
    }

    /// <summary>
    /// Called after a plugin workflow template is plugged in to the activities and estimated dates.
    /// Override in subclass to customize e.g. pausing the workflow when the plugin is inserted
    /// (check pluginTemplate.PausedWhenPluggedIn).
    /// </summary>
    /// <param name="workflow">The workflow into which the plugin was plugged (parent).</param>
    /// <param name="pluginTemplate">The plugin workflow template that was inserted.</param>
    /// <param name="parentActivity">The parent activity after which the plugin activities were inserted (or parent workflow).</param>
    /// <param name="newActivities">The newly created plugin activities (in sequence).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    protected virtual Task OnPluginInsertedAsync(
        IWorkflow<TKey> workflow,
        IWorkflowTemplate pluginTemplate,
        IWorkflowActivity<TKey> parentActivity,
        IEnumerable<IWorkflowActivity<TKey>> newActivities,
        CancellationToken cancellationToken = default)
    {
        // Templates without PausedWhenPluggedIn leave the workflow untouched.
        if (pluginTemplate.PausedWhenPluggedIn)
        {
            Logger?.LogInformation("{Method}: Plugin template {TemplateCode} has PausedWhenPluggedIn=true. Pausing workflow {WorkflowID}",
                nameof(OnPluginInsertedAsync),
                pluginTemplate.Code,
                workflow.IDWorkflow);

            // Only the in-memory status changes; PausedDate is not set here, so
            // ResumeWorkflowAsync depends on it being set elsewhere.
            workflow.WorkflowStatusSys = "Paused";
        }

        // The work is synchronous, so an already completed task is returned; overrides can do
        // asynchronous work.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resumes a paused workflow by calculating shifted estimated dates for all activities
    /// based on the pause duration (ResumedDate - PausedDate).
    /// This preserves estimation accuracy by shifting all future activities by the same amount
    /// the workflow was paused.
    /// Previous estimated date is the base - activities recalculate from their previous estimated date,
    /// not from today, preserving the planned schedule and gaps.
    /// </summary>
    /// <param name="workflow">The workflow to resume</param>
    /// <param name="resumedDate">The date the workflow was resumed</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of updated activities with shifted estimated dates</returns>
    public virtual async Task<IList<IWorkflowActivity<TKey>>> ResumeWorkflowAsync(
        IWorkflow<TKey> workflow,
        DateTime resumedDate,
        CancellationToken cancellationToken = default)
    {
        // Without a PausedDate, no shift can be computed, so an empty list is returned and no
        // activities are loaded.
        if (!workflow.PausedDate.HasValue)
        {
            Logger?.LogWarning("{Method}: Cannot calculate shift - workflow {WorkflowID} has no PausedDate",
                nameof(ResumeWorkflowAsync),
                workflow.IDWorkflow);
            return new List<IWorkflowActivity<TKey>>();
        }

        // The shift is the gap between pause and resume. For example, paused at 10:00 and resumed
        // at 13:30 gives 3.5 hours.
        var pauseDuration = resumedDate - workflow.PausedDate.Value;
        // TotalHours keeps fractions and is negative if resumedDate is earlier than PausedDate.
        var pauseHours = pauseDuration.TotalHours;

        Logger?.LogInformation("{Method}: Resuming workflow {WorkflowID}. Pause duration: {PauseHours:F2} hours",
            nameof(ResumeWorkflowAsync),
            workflow.IDWorkflow,
            pauseHours);

        // Load all activities for the workflow
        var activities = await LoadWorkflowActivities(workflow.IDWorkflow, true, cancellationToken);
        // Cast throws InvalidCastException if a loaded activity does not implement
        // IWorkflowActivity<TKey>.
        var activityList = activities.Cast<IWorkflowActivity<TKey>>().ToList();

        // Shift estimated dates using the calculator
        var calculator = serviceProvider.GetRequiredService<Talrenia.Workflow.Testability.IEstimationCalculator<TKey>>();
        // The calculator decides which activities move and by how much; the count logged below is
        // whatever it returns. This method itself changes neither WorkflowStatusSys nor
        // PausedDate.
        var updated = calculator.ShiftEstimatedDates(activityList, pauseHours);

        Logger?.LogInformation("{Method}: Shifted {ShiftedCount} activity estimated dates for workflow {WorkflowID}",
            nameof(ResumeWorkflowAsync),
            updated.Count,
            workflow.IDWorkflow);

        // Returns the calculator's list as is; this method does not save anything.
        return updated;
    }

    #region Shared Timing Logic

    /// <summary>
    /// Gets the estimated date for the specified activity to be used as the starting point for calculating the next activity's estimated date.
    /// Uses CompletedDate when available (actual timing), else EstimatedDate, else now. (EstimatedDateBase)
    /// </summary>
    private DateTime? GetStartingDateForEstimatedDatesFromActivity(IWorkflowActivity<TKey> activity)
    {
        // In CompletedDateOnly mode there is no fallback, so an uncompleted activity yields null
        // and the caller gets no starting date.
        if (EstimatedDateBase == EstimatedDateBaseMode.CompletedDateOnly)
        {
            // Null here means the activity has not been completed.
            return activity.CompletedDate;
        }

        // The actual completion time wins over the estimate, so a late or early completion shifts
        // what follows.
        if (activity.CompletedDate.HasValue)
        {
            return activity.CompletedDate.Value;
        }
        if (activity.EstimatedDate.HasValue)
        {
            return activity.EstimatedDate.Value;
        }
        // With neither date set, the current local time is the base, so the result changes from
        // call to call.
        return DateTime.Now;
    }

    /// <summary>
    /// Virtual method to determine if a child activity should be auto-completed when its parent is completed.
    /// Default: returns true for non-plugin activities, false for plugin activities (they complete independently).
    /// Override in derived classes to customize behavior per workflow type.
    /// </summary>
    /// <param name="parent">The parent activity being completed</param>
    /// <param name="child">The child activity to potentially auto-complete</param>
    /// <returns>True if child should be auto-completed, false otherwise</returns>
    protected virtual bool ShouldAutoCompleteChildOnParentComplete(IWorkflowActivity<TKey> parent, IWorkflowActivity<TKey> child)
    {
        // Default: Plugin activities complete independently, so don't auto-complete them
        return child.PluginWorkflowTemplateID == null;
    }
    /// <summary>
    /// Virtual method to determine if a sibling activity should be backfilled when its parent is completed and this sibling would otherwise be orphaned.
    /// For example, if plugin templates are inserted as children of a workflow activity, the parent activity may have multiple children from the same plugin (siblings).
    /// Default: returns true when the sibling belongs to the same plugin template as the given activity (or both belong to none), false otherwise.
    /// </summary>
    /// <param name="model">The parent activity being completed</param>
    /// <param name="sibling">The sibling activity to potentially backfill</param>
    /// <returns>True if sibling should be backfilled, false otherwise</returns>
    protected virtual bool ShouldBackfillSiblingOnParentComplete(IWorkflowActivity<TKey> model, IWorkflowActivity<TKey> sibling)
    {
        // Uses nullable equality, so two activities with no plugin template (both null) count as
        // siblings to backfill, while a plugin activity and a non-plugin one do not.
        return sibling.PluginWorkflowTemplateID == model.PluginWorkflowTemplateID;
    }

    #endregion Shared Timing Logic
}
