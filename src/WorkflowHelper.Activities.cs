using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrenia.Common.Models;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow;

public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
   where TKey : struct, IEquatable<TKey>
{
   /// <summary>
   /// This bundles a workflow, one of its activities and that activity's template, with an optional
   /// plug-in template that is set later.
   /// </summary>
   public class WorkflowData
   {
      public IWorkflow<TKey> Workflow { get; set; }
      public IWorkflowActivity<TKey> WorkflowActivity { get; set; }
      public IWorkflowActivityTemplate WorkflowActivityTemplate { get; set; }
      public IWorkflowTemplate? PluginWorkflowTemplate { get; set; }
      public WorkflowData() { }
      public WorkflowData(IWorkflow<TKey> workflow, IWorkflowActivity<TKey> workflowActivity, IWorkflowActivityTemplate workflowActivityTemplate)
      {
         this.Workflow = workflow;
         this.WorkflowActivity = workflowActivity;
         this.WorkflowActivityTemplate = workflowActivityTemplate;
      }
   }

   public virtual Task<CalculateEstimatedDateResult> CalculateEstimatedDate(
      DateTime baseDate,
      IWorkflow<TKey> workflow,
      IWorkflowActivityTemplate workflowActivityTemplate,
      IWorkflowTemplateActivity workflowTemplateActivity,
      IWorkflowActivity? workflowActivity)
   {
      // HoursFrom is converted to double for AddHours. For example, a base of 08:00 plus 36 hours
      // gives 20:00 the next day. The current activity is not consulted here.
      var result = new CalculateEstimatedDateResult
      {
         BaseDate = baseDate,
         EstimatedDate = baseDate.AddHours((double)workflowTemplateActivity.HoursFrom)
      };

      Logger?.LogInformation(
         "[DEBUG] BASE CalculateEstimatedDate: Returning EstimatedDate={EstimatedDate} (baseDate + {HoursFrom} hours)",
         result.EstimatedDate, workflowTemplateActivity.HoursFrom);

      return Task.FromResult(result);
   }

   public class CalculateEstimatedDateResult
   {
      public DateTime? EstimatedDate { get; set; }
      public DateTime BaseDate { get; set; }
   }

   // Default ORM: EF Core (runtime depends on Microsoft.EntityFrameworkCore).
   // NOTE: We keep this implementation behind IWorkflowDbContext<TKey> to avoid hard-coding
   // a specific DbContext/version/provider at call sites.

   /// <summary>
   /// Fetches work‑flow activities scoped to a single parent record plus an optional filter.
   /// </summary>
   /// <param name="RecordID">Identifier of the parent record whose WF activities should be loaded.</param>
   /// <param name="TableName">Logical table (entity) name of the parent record.</param>
   /// <param name="ActivityTemplateIDs">
   /// Optional list of <c>IDWorkflowActivityTemplate</c> values to include in the returned set.
   /// Pass <c>null</c> or an empty list to return *all* activities on the record.
   /// </param>
   /// <returns>
   /// A task that yields the matching <see cref="IWorkflowActivity{TKey}"/> list
   /// (empty when none match).
   /// </returns>
   public virtual async Task<List<IWorkflowActivity<TKey>>> GetActivities(
      int RecordID,
      string TableName,
      List<int>? ActivityTemplateIDs)
   {
      var (parent, workflowActivityIDs) =
          await GetWorkflowParentActivityPairs(RecordID, TableName, ActivityTemplateIDs);

      // Only activities whose IDs came from the parent lookup are returned, with their workflow
      // and template loaded for callers.
      return await db.WorkflowActivity.GetSet()
       .Include(a => a.Workflow)
       .Include(a => a.WorkflowActivityTemplate)
       .Where(a => workflowActivityIDs.Contains(a.IDWorkflowActivity))
       .ToListAsync(); // Keep as IList/List for backward compatibility.
   }

   
   public virtual async Task UncompleteActivity(int IDWorkflow, int IDWorkflowActivityTemplate)
   {
      // The database filter already matches the template ID. The in-memory predicate also requires
      // that the loaded template's key equals the activity's foreign key.
      var workflowActivity =
         FirstOrDefault(db.WorkflowActivity.GetSet()
                          .Include(a => a.Workflow)
                          .Include(a => a.WorkflowActivityTemplate)
                          .Where(a => a.WorkflowID == IDWorkflow
                                      && a.WorkflowActivityTemplateID ==
                                      IDWorkflowActivityTemplate), wa =>
            wa.WorkflowActivityTemplate.IDWorkflowActivityTemplate ==
            wa.WorkflowActivityTemplateID);

      // When no activity matches, nothing is saved and no error is raised.
      if (null != workflowActivity)
      {
         // Only the completion date is cleared; ActivityStatus is left as it was.
         workflowActivity.CompletedDate = null;
         await db.SaveChangesAsync();
      }
   }

   public virtual bool IsWorkflowCompleteVM(List<WorkflowActivityViewModel<TKey>> Activities)
   {
      var AreActivitiesComplete = false;

      // The workflow counts as complete when any closing activity is finished, even if other
      // activities are still open.
      var AnyClosingActivityComplete =
              Activities.Where(activity => activity
                                              .ClosingActivity &&
                                           activity.CompletedDate.HasValue)
                        .Any();

      //check if any of the activities are not complete
      var AllActivitiesComplete =
         !Activities.Where(activity =>
                       !activity.CompletedDate.HasValue)
                    .Any();

      if (AnyClosingActivityComplete || AllActivitiesComplete)
      {
         AreActivitiesComplete = true;
      }

      return AreActivitiesComplete;
   }

   public virtual async Task<bool> IsWorkflowComplete(
      List<IWorkflowActivity<TKey>> Activities)
   {
      var AreActivitiesComplete = false;

      var ids = Activities.Select(a => a.WorkflowActivityTemplateID).Distinct().ToList();
      // Templates are loaded only for the activity template IDs present in the list, because
      // ClosingActivity lives on the template rather than the activity.
      var activityTemplates = await db.WorkflowActivityTemplate.Where(a => ids.Contains(a.IDWorkflowActivityTemplate)).ToListAsync();


      var AnyClosingActivityComplete =
             Activities.Join(activityTemplates,
                             activity =>
                                activity
                                   .WorkflowActivityTemplateID,
                             template => template.IDWorkflowActivityTemplate,
                             (activity, template) => new {activity, template})
                       .Where(a =>
                                 a.template.ClosingActivity &&
                                 a.activity.CompletedDate.HasValue)
                       .Select(a => a.activity).Any();

      var AllActivitiesComplete =
         !Activities.Where(activity => !activity.CompletedDate.HasValue).Any();

      if (AnyClosingActivityComplete || AllActivitiesComplete)
      {
         AreActivitiesComplete = true;
      }

      return AreActivitiesComplete;
   }

   public virtual async Task CompleteCurrentActivity(IWorkflow<TKey> Workflow)
   {
      // The first "Current" activity of this workflow is taken; the method expects one to exist.
      // Its status and date are read in memory from the loaded collection, not from the database.
      var activity = Workflow.WorkflowActivity.Where(a => a.WorkflowID == Workflow.IDWorkflow && a.ActivityStatus == "Current").FirstOrDefault();
      foreach (var child in Workflow.WorkflowActivity)
      {
         // Only direct children, linked through ParentWorkflowActivityID, are completed.
         // Grandchildren stay as they were.
         if (child.ParentWorkflowActivityID == activity.IDWorkflowActivity)
         {
            child.ActivityStatus = "Complete";
            child.CompletedDate = DateTime.Now;
         }
      }
      activity.ActivityStatus = "Complete";
      // Children and parent receive separate DateTime.Now calls, so their completion times can
      // differ slightly.
      activity.CompletedDate = DateTime.Now;
      await db.SaveChangesAsync();
   }

   public virtual async Task UpdateScenarioStatus(int IDWorkflow, string Status)
   {
      var Workflow =
         await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstAsync();

      // The pause flag and date follow the status, and the change is saved here.
      if (AllowsScenarioUpdates(Workflow)){
         Workflow.WorkflowStatusSys = Status;
         Workflow.Paused = Status == WorkflowStatus.Paused;
         Workflow.PausedDate = Workflow.Paused ? DateTime.Now : null;
      }
      await db.SaveChangesAsync();
   }

   public virtual async Task CompleteScenario(int IDWorkflow, DateTime? CompletedDate)
   {
      var Workflow =
         await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstAsync();

      if (AllowsActivityUpdates(Workflow))
      {
         // Only an Active workflow moves to Completed. Any other status is left unchanged, and no
         // save happens here either.
         if (Workflow.WorkflowStatusSys == "Active")
         {
            Workflow.WorkflowStatusSys = "Completed";
            Workflow.CompletedDate = CompletedDate;
         }
      }
   }

   /// <summary>
   /// Gets the parent activity based on sequence matching between workflow activities and workflow template activities.
   /// Returns the activity at the sequence just before the provided sequence in the routing into the activities.
   /// </summary>
   /// <param name="workflowActivities">Collection of workflow activities</param>
   /// <param name="templateActivities">Collection of workflow template activities</param>
   /// <returns>The parent activity based on sequence matching, or null if not found</returns>
   public virtual IWorkflowActivity<TKey>? GetParentActivityBySequence(List<WorkflowActivityViewModel<TKey>> workflowActivities, WorkflowTemplateActivityViewModel[] templateActivities)
   {
      // Step 1: Pick the template activity with the lowest sequence
      var firstTemplateActivity = templateActivities
         .OrderBy(a => a.Sequence)
         .FirstOrDefault();

      // With no template activities there is nothing to compare against, so null is returned.
      if (firstTemplateActivity != null)
      {


         // Step 2: Start with the first activity from the list
         // Step 3: Walk the root activities (those without a ParentWorkflowActivityID) in order
         WorkflowActivityViewModel<TKey>? firstActivity = workflowActivities.FirstOrDefault();

         // Root activities are walked in list order, and the walk stops at the first one whose
         // sequence is past the lowest template activity's sequence. The result is the last root
         // before that point, so the list must already be in sequence order.
         foreach (var activity in workflowActivities.Where(a => a.ParentWorkflowActivityID == null))
         {
            // Step 4: First compare the IWorkflowActivity.WorkflowActivityTemplateSequence to IWorkflowTemplateActivity.Sequence before that to find the right one
            if (activity.WorkflowActivityTemplateSequence > firstTemplateActivity.WorkflowActivityTemplateSequence)
            {
               break;
            }

            firstActivity = activity;
         }

         return firstActivity;
      }
      else
      {
         return null;
      }
   }

   /// <summary>
   /// Determines the base date from which estimated dates following the given activity are calculated.
   /// </summary>
   /// <param name="activity">The activity to take the base date from</param>
   private DateTime? GetStartingDateForEstimatedDatesFromActivity(IWorkflowActivity<TKey> activity)
   {
      // In CompletedDateOnly mode an unfinished activity yields null rather than falling back to
      // another date.
      if (EstimatedDateBase == EstimatedDateBaseMode.CompletedDateOnly)
      {
         return activity.CompletedDate;
      }

      // Otherwise the precedence is actual completion, then the estimate, then the current time,
      // so this method never returns null in that mode.
      if (activity.CompletedDate.HasValue)
      {
         return activity.CompletedDate.Value;
      }

      if (activity.EstimatedDate.HasValue)
      {
         return activity.EstimatedDate.Value;
      }

      return DateTime.Now;
   }

   /// <summary>
   /// Virtual hook: called automatically when a parent activity is marked complete.
   /// By default, cascades completion to child activities (plugin joint cleanup) unless
   /// the child is a plugin that needs to continue execution.
   ///
   /// Override in derived classes to customize completion behavior.
   /// </summary>
   /// <param name="parent">The parent activity that was just marked complete</param>
   /// <param name="child">A child activity that may need automatic completion</param>
   /// <returns>True if the child should be auto-completed as part of parent completion; false otherwise</returns>
   protected virtual bool ShouldAutoCompleteChildOnParentComplete(IWorkflowActivity<TKey> parent, IWorkflowActivity<TKey> child)
   {
      // By default, cascade completion to all child activities, except plugins
      // (plugins need to execute their own logic and are completed explicitly)
      return child.PluginWorkflowTemplateID == null;
   }

   /// <summary>
   /// Virtual hook: determines if a sibling should be backfilled when parent completes.
   /// Marks sibling complete if sibling has same PluginWorkflowTemplateID as the model activity.
   /// </summary>
   /// <param name="model">The primary activity model</param>
   /// <param name="sibling">The potential sibling to check for backfill</param>
   protected virtual bool ShouldBackfillSiblingOnParentComplete(IWorkflowActivity<TKey> model, IWorkflowActivity<TKey> sibling)
   {
      // Two activities that both have a null PluginWorkflowTemplateID also count as matching, so
      // ordinary siblings are backfilled together.
      return sibling.PluginWorkflowTemplateID == model.PluginWorkflowTemplateID;
   }

   /// <summary>
   /// Virtual hook: called after a new activity is successfully inserted from a plugin workflow.
   /// Handles joining logic specific to the plugin pattern.
   ///
   /// Override in derived classes to customize plugin joint behavior.
   /// </summary>
   /// <param name="workflow">The workflow that received the plugin activities</param>
   /// <param name="pluginTemplate">The source plugin workflow template</param>
   /// <param name="parentActivity">The parent activity created/found during plugin insertion</param>
   /// <param name="newActivities">The newly inserted activities from the plugin</param>
   /// <param name="cancellationToken">Cancellation token</param>
   protected virtual Task OnPluginInsertedAsync(IWorkflow<TKey> workflow, IWorkflowTemplate pluginTemplate, IWorkflowActivity<TKey> parentActivity, IEnumerable<IWorkflowActivity<TKey>> newActivities, CancellationToken cancellationToken = default)
   {
      // Set Paused status on workflow if plugin template has PausedWhenPluggedIn=true
      if (pluginTemplate.PausedWhenPluggedIn)
      {
         Logger?.LogInformation("{Method}: Plugin template {TemplateCode} has PausedWhenPluggedIn=true. Pausing workflow {WorkflowID}",
            nameof(OnPluginInsertedAsync), pluginTemplate.Code, workflow.IDWorkflow);
         // Only the status is set here; PausedDate is not touched and nothing is saved. The
         // caller's save persists the pause.
         workflow.WorkflowStatusSys = "Paused";
      }

      // Default implementation: no additional joins needed
      // Derived classes can implement special joining logic here
      return Task.CompletedTask;
   }

   /// <summary>
   /// Virtual hook: called when a workflow status changes to "Resumed".
   /// Default implementation: shifts estimated dates by the pause duration.
   /// </summary>
   /// <param name="workflow">The workflow being resumed</param>
   /// <param name="resumedDate">The date when the workflow was resumed</param>
   /// <returns>List of activities that were shifted</returns>
   public virtual async Task<IList<IWorkflowActivity<TKey>>> ResumeWorkflowAsync(IWorkflow<TKey> workflow, DateTime resumedDate, CancellationToken cancellationToken = default)
   {
      // Without a PausedDate there is no duration to shift by, so nothing is loaded or changed and
      // an empty list is returned.
      if (workflow.PausedDate == null)
      {
         Logger?.LogWarning("{Method}: Cannot calculate shift - workflow {WorkflowID} has no PausedDate",
            nameof(ResumeWorkflowAsync), workflow.IDWorkflow);
         return new List<IWorkflowActivity<TKey>>();
      }

      // For example, paused at 10:00 and resumed at 16:00 the next day gives 30 hours. A resume
      // time earlier than PausedDate gives a negative value and moves dates earlier.
      var pauseDuration = resumedDate - workflow.PausedDate.Value;
      var pauseHours = pauseDuration.TotalHours;

      Logger?.LogInformation("{Method}: Resuming workflow {WorkflowID}. Pause duration: {PauseHours:F2} hours",
         nameof(ResumeWorkflowAsync), workflow.IDWorkflow, pauseHours);

      var activities = await LoadWorkflowActivities(workflow.IDWorkflow, true, cancellationToken);

      // Call estimation calculator to shift dates by pause duration
      var calculator = serviceProvider.GetRequiredService<Testability.IEstimationCalculator<TKey>>();
      var activityModels = activities.Cast<IWorkflowActivity<TKey>>().ToList();
      // The shift is by a fixed number of hours across all loaded activities, not a recalculation
      // from a base date.
      var shiftedActivities = calculator.ShiftEstimatedDates(activityModels, pauseHours);

      Logger?.LogInformation("{Method}: Shifted {ShiftedCount} activity estimated dates for workflow {WorkflowID}",
         nameof(ResumeWorkflowAsync), shiftedActivities.Count, workflow.IDWorkflow);

      return shiftedActivities;
   }
}
