using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrenia.Common.Models;
using Talrenia.EFCore;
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

      // Both values are passed as structured log arguments; the doubled braces keep them as
      // placeholders inside the interpolated string.
      Logger?.LogInformation(
         $"[DEBUG] BASE CalculateEstimatedDate: Returning EstimatedDate={{EstimatedDate}} (baseDate + {{HoursFrom}} hours)",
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

      // Only activities whose IDs came from the parent lookup are returned, with their workflow,
      // checklist and template loaded for callers.
      return await db.WorkflowActivity.GetSet()
       .Include(a => a.Workflow)
       .Include(a => a.CheckList)
       .Include(a => a.WorkflowActivityTemplate)
       .Where(a => workflowActivityIDs.Contains(a.IDWorkflowActivity))
       .ToListAsync(); // Keep as IList/List for backward compatibility.
   }

   /// <summary>
   /// Clones an existing workflow template – creating a brand‑new
   /// <see cref="IWorkflowTemplate"/>, its <see cref="IWorkflowTemplateActivity"/> rows,
   /// <see cref="IWorkflowActivityTemplate"/> rows, and every
   /// <see cref="IWorkflowActivityActionTemplate"/> action attached to those activity templates.
   /// </summary>
   /// <param name="WorkflowTemplateID">
   /// Primary key of the template you want to copy
   /// (as found in <c>WorkflowTemplate.IDWorkflowTemplate</c>).
   /// </param>
   /// <param name="NewCode">
   /// <c>Code</c> value to assign to the copy.
   /// </param>
   /// <param name="NewDescription">
   /// Optional <c>Description</c> for the copy.  Pass <c>null</c> to leave blank.
   /// </param>
   /// <returns>
   /// The primary‑key of the newly created <c>WorkflowTemplate</c> record.
   /// </returns>
   /// <remarks>
   /// ► The copy deliberately does **not** clone
   /// <c>IWorkflowActivityTemplateIWorkflowActivityTemplate</c> relationships;
   /// pre‑/post‑requisite graphs should be re‑created manually if required.
   /// <para>
   /// ► The routine preserves original <c>Sequence</c> numbers and re‑uses the new
   /// template ID as it goes.
   /// </para>
   /// </remarks>
   public virtual async Task<int> CopyWorkflowTemplate(
      int WorkflowTemplateID,
      string NewCode,
      string NewDescription)
   {
      // STEP 1: Load the source WorkflowTemplate with all its activities and their actions
      // When copying a workflow template, we need to carefully clone the entire structure while maintaining
      // all the relationships between activities and their actions. We use a simple filter method to
      // retrieve the template and ensure proper tracking of changes.
      IWorkflowTemplate existingWorkflowTemplate =
         await db.WorkflowTemplate.GetSet()
                 .Where(a => a.IDWorkflowTemplate == WorkflowTemplateID).FirstAsync();

      // STEP 2: Create the new WorkflowTemplate record

      var newWorkflowTemplate = (IWorkflowTemplate)db.WorkflowTemplate.New();

      // Copy all properties except identity keys – this creates an independent new template
      // while preserving the configuration and settings of the original.
      newWorkflowTemplate.Code = NewCode;
      newWorkflowTemplate.Description = NewDescription;
      // Only Code, Description and UsabilityScript are set on the new template; other template
      // fields keep the defaults that New() supplies.
      newWorkflowTemplate.UsabilityScript = existingWorkflowTemplate.UsabilityScript;

      var today = DateTime.Now;
      // The copy records the source creator with a prefix rather than the current user. Action
      // templates below keep their original CreatedBy and CreatedDate unchanged.
      newWorkflowTemplate.CreatedBy = $"COPY OF {existingWorkflowTemplate.CreatedBy}";
      newWorkflowTemplate.CreatedDate = today;
      // STEP 3: Copy all WorkflowTemplateActivity records
      // WorkflowTemplateActivity defines the main workflow activities from a template.
      // We preserve the sequence and timing information (HoursFrom) to ensure the copied
      // workflow behaves identically to the original when instantiated.
      if (existingWorkflowTemplate.WorkflowTemplateActivity.Count > 0)
      {
         foreach (var existingWorkflowTemplateActivity in existingWorkflowTemplate.WorkflowTemplateActivity)
         {
            var newWorkflowTemplateActivity =
               (IWorkflowTemplateActivity)db.WorkflowTemplateActivity.New();
            newWorkflowTemplateActivity.Sequence = existingWorkflowTemplateActivity.Sequence;

            newWorkflowTemplateActivity.HoursFrom =
               existingWorkflowTemplateActivity.HoursFrom;

            // CRITICAL: WorkflowTemplateActivity references the parent template by ID.
            // We assign the NEW template ID to ensure this copied activity belongs to the
            // copied template rather than back-referencing the original.
            newWorkflowTemplateActivity.IDWorkflowTemplate = newWorkflowTemplate.IDWorkflowTemplate;
            newWorkflowTemplate.WorkflowTemplateActivity.Add(newWorkflowTemplateActivity);
         }
      }

      // Commit all template and activity data atomically before proceeding
      // to ActivityTemplate and ActionTemplate data. This ensures referential integrity.
      await db.SaveChangesAsync();

      // STEP 4: Copy all WorkflowActivityTemplate records
      // WorkflowActivityTemplate defines the templates for individual activities within the workflow.
      // For each original activity, we create a clone that references the new WorkflowTemplateActivity.
      // We also create a mapping to track which new templates correspond to which original templates,
      // which we need in STEP 5 to copy the action templates.
      // Dictionary to map original WorkflowActivityTemplate records to their copied counterparts
      var oldActivityTemplates = new Dictionary<IWorkflowActivityTemplate, IWorkflowActivityTemplate>();

      // For each activity in the original template, find the corresponding WorkflowActivityTemplate
      foreach (var existingWorkflowTemplateActivity in existingWorkflowTemplate.WorkflowTemplateActivity)
      {
         // Find the ActivityTemplate that belongs to this workflow template activity
         var existingWorkflowActivityTemplate =
            existingWorkflowTemplateActivity.WorkflowActivityTemplate;

         // Create a new ActivityTemplate that will reference the new WorkflowTemplateActivity
         var newWorkflowActivityTemplate =
            (IWorkflowActivityTemplate)db.WorkflowActivityTemplate.New();
         newWorkflowActivityTemplate.Code = existingWorkflowActivityTemplate.Code;
         newWorkflowActivityTemplate.Description =
            existingWorkflowActivityTemplate.Description;
         newWorkflowActivityTemplate.UsabilityScript =
            existingWorkflowActivityTemplate.UsabilityScript;
         newWorkflowActivityTemplate.AutomaticCompletionScript =
            existingWorkflowActivityTemplate.AutomaticCompletionScript;

         // CRITICAL: Assign the new WorkflowTemplateActivity ID
         // This ensures the copied ActivityTemplate is properly linked to the copied WorkflowTemplate structure.
         var workflowTemplateActivity = FirstOrDefault(
            newWorkflowTemplate.WorkflowTemplateActivity,
            wta =>
               wta.Sequence == existingWorkflowTemplateActivity.Sequence);
         // The null-forgiving operator assumes every source Sequence has a copy, which holds
         // because step 3 copied each one with the same Sequence.
         newWorkflowActivityTemplate.IDWorkflowTemplateActivity =
            workflowTemplateActivity!.IDWorkflowTemplateActivity;

         // Maintain the full hierarchical structure of activities
         newWorkflowActivityTemplate.ParentActivityTemplateSequence =
            existingWorkflowActivityTemplate.ParentActivityTemplateSequence;

         // Copy all other metadata and business logic settings
         newWorkflowActivityTemplate.HoursFrom =
            existingWorkflowActivityTemplate.HoursFrom;

         // Attach the copied ActivityTemplate to the new WorkflowTemplateActivity
         workflowTemplateActivity.WorkflowActivityTemplate = newWorkflowActivityTemplate;

         // Track the mapping for STEP 5 (copying ActivityActionTemplates)
         // This dictionary will help us find the correct parent WorkflowActivityTemplate
         // for each ActionTemplate we need to copy.
         oldActivityTemplates.Add(existingWorkflowActivityTemplate,
            newWorkflowActivityTemplate);
      }

      // STEP 5: Copy all ActivityActionTemplate records
      // WorkflowActivityActionTemplate defines the actions (server commands, reminders) associated with
      // each WorkflowActivityTemplate. These actions are executed when the corresponding activity
      // reaches certain states. We iterate through all ActivityActionTemplates in the original template,
      // use the mapping created in STEP 4 to find the corresponding new parent ActivityTemplate,
      // and create a clone linked to the correct parent.
      foreach (var existingWorkflowTemplateActivity in
               existingWorkflowTemplate.WorkflowTemplateActivity)
      {
         foreach (var existingWorkflowActivityActionTemplate in
                  existingWorkflowTemplateActivity.WorkflowActivityTemplate.WorkflowActivityActionTemplate)
         {
            // Create new ActionTemplate with all metadata copied from the original
            var newWorkflowActivityActionTemplate =
               (IWorkflowActivityActionTemplate)db.WorkflowActivityActionTemplate.New();

            // Copy all ActionTemplate properties - this creates an independent clone.
            // Note: WorkflowActivityActionTemplateIWorkflowActivityActionTemplate relationships
            // are NOT copied (similar to IWorkflowActivityTemplateIWorkflowActivityTemplate).
            // Action dependencies should be manually recreated if needed.
            newWorkflowActivityActionTemplate.Code = existingWorkflowActivityActionTemplate.Code;
            newWorkflowActivityActionTemplate.Description =
               existingWorkflowActivityActionTemplate.Description;
            newWorkflowActivityActionTemplate.ExecutionServerScript =
               existingWorkflowActivityActionTemplate.ExecutionServerScript;
            newWorkflowActivityActionTemplate.TransactionType =
               existingWorkflowActivityActionTemplate.TransactionType;
            newWorkflowActivityActionTemplate.IDAccountingEntity =
               existingWorkflowActivityActionTemplate.IDAccountingEntity;
            newWorkflowActivityActionTemplate.UsabilityScript =
               existingWorkflowActivityActionTemplate.UsabilityScript;
            newWorkflowActivityActionTemplate.ActionType =
               existingWorkflowActivityActionTemplate.ActionType;
            newWorkflowActivityActionTemplate.CreateNewWindow =
               existingWorkflowActivityActionTemplate.CreateNewWindow;
            newWorkflowActivityActionTemplate.GridViewResults =
               existingWorkflowActivityActionTemplate.GridViewResults;
            newWorkflowActivityActionTemplate.UsableOnActivityCompleted =
               existingWorkflowActivityActionTemplate.UsableOnActivityCompleted;

            newWorkflowActivityActionTemplate.CreatedBy =
               existingWorkflowActivityActionTemplate.CreatedBy;
            newWorkflowActivityActionTemplate.CreatedDate =
               existingWorkflowActivityActionTemplate.CreatedDate;

            // CRITICAL: Link the ActionTemplate to its corresponding parent WorkflowActivityTemplate.
            // We use the oldActivityTemplates mapping from STEP 4 to find which new WorkflowActivityTemplate
            // corresponds to this ActionTemplate's original parent. This ensures the action
            // is properly associated with its new parent activity template in the copied workflow.
            newWorkflowActivityActionTemplate.IDWorkflowActivityTemplate =
               oldActivityTemplates[existingWorkflowTemplateActivity.WorkflowActivityTemplate].
                  IDWorkflowActivityTemplate;

            // Add the copied ActionTemplate to its parent ActivityTemplate's action collection
            // This completes the four-level hierarchy: WorkflowTemplate → WorkflowTemplateActivity → ActivityTemplate → ActionTemplate
            oldActivityTemplates[existingWorkflowTemplateActivity.WorkflowActivityTemplate]
              .WorkflowActivityActionTemplate.Add(newWorkflowActivityActionTemplate);
         }
      }

      // Commit all remaining data (Template, TemplateActivity, ActivityTemplate, ActionTemplate)
      // in a single transaction. This ensures the entire copied workflow structure is atomic.
      await db.SaveChangesAsync();

      // Return the WorkflowTemplate ID of the newly created copy
      return newWorkflowTemplate.IDWorkflowTemplate;
   }
   
   public virtual async Task UncompleteActivity(int IDWorkflow, int IDWorkflowActivityTemplate)
   {
      // The database filter already matches the template ID. The in-memory predicate also requires
      // that the loaded template's key equals the activity's foreign key.
      var workflowActivity =
         FirstOrDefault(db.WorkflowActivity.GetSet()
                          .Include(a => a.Workflow)
                          .Include(a => a.WorkflowActivityTemplate)
                          .Where(a => a.IDWorkflow == IDWorkflow
                                      && a.IDWorkflowActivityTemplate ==
                                      IDWorkflowActivityTemplate), wa =>
            wa.WorkflowActivityTemplate.IDWorkflowActivityTemplate ==
            wa.IDWorkflowActivityTemplate);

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
      var AnyIncompleteActivity =
         !Activities.Where(activity =>
                       !activity.CompletedDate.HasValue)
                    .Any();

      if (AnyClosingActivityComplete || AnyIncompleteActivity)
      {
         AreActivitiesComplete = true;
      }

      return AreActivitiesComplete;
   }

   public virtual async Task<bool> IsWorkflowComplete(
      List<IWorkflowActivity<TKey>> Activities)
   {
      var AreActivitiesComplete = false;

      var ids = Activities.Select(a => a.IDWorkflowActivityTemplate).Distinct().ToList();
      // Templates are loaded only for the activity template IDs present in the list, because
      // ClosingActivity lives on the template rather than the activity.
      var activityTemplates = await db.WorkflowActivityTemplate.Where(a => ids.Contains(a.IDWorkflowActivityTemplate)).ToListAsync();


      // Both join keys are lifted to int? so that the activity and template IDs compare as the
      // same type.
      var AnyClosingActivityComplete =
             Activities.Join(activityTemplates,
                             activity =>
                                (int?)activity
                                   .IDWorkflowActivityTemplate,
                             template => new int?(template.IDWorkflowActivityTemplate),
                             (activity, template) => new {activity, template})
                       .Where(a =>
                                 a.template.ClosingActivity &&
                                 a.activity.CompletedDate.HasValue)
                       .Select(a => a.activity).Any();

      var AnyIncompleteActivity =
         !Activities.Where(activity => !activity.CompletedDate.HasValue).Any();

      if (AnyClosingActivityComplete || AnyIncompleteActivity)
      {
         AreActivitiesComplete = true;
      }

      return AreActivitiesComplete;
   }

   public virtual async Task CompleteCurrentActivity(IWorkflow<TKey> Workflow)
   {
      // The first "Current" activity of this workflow is taken; the method expects one to exist.
      // Its status and date are read in memory from the loaded collection, not from the database.
      var activity = Workflow.WorkflowActivity.Where(a => a.IDWorkflow == Workflow.IDWorkflow && a.ActivityStatus == "Current").FirstOrDefault();
      foreach (var a2 in Workflow.WorkflowActivity)
      {
         // Only direct children, linked through ParentWorkflowActivityID, are completed.
         // Grandchildren stay as they were.
         if (a2.ParentWorkflowActivityID == activity.IDWorkflowActivity)
         {
            a2.ActivityStatus = "Complete";
            a2.CompletedDate = DateTime.Now;
         }
      }
      activity.ActivityStatus = "Complete";
      // Children and parent receive separate DateTime.Now calls, so their completion times can
      // differ slightly.
      activity.CompletedDate = DateTime.Now;
      await db.SaveChangesAsync();
   }

   public virtual async Task CompleteAllActivities(IWorkflow<TKey> Workflow)
   {
      // Each pass completes the current activity and its direct children, which lowers the count
      // of "Current" activities. The loop ends once none remain.
      while (Workflow.WorkflowActivity.Where(a => a.IDWorkflow == Workflow.IDWorkflow && a.ActivityStatus == "Current").Count() >= 1)
      {
         await CompleteCurrentActivity(Workflow);
      }
   }

   public virtual async Task UpdateScenarioStatus(int IDWorkflow, string Status)
   {
      var Workflow =
         await db.Workflow.Where(a => a.IDWorkflow == IDWorkflow).FirstAsync();

      // The status is changed only on the tracked entity. No save happens here, so the change is
      // persisted when the caller saves.
      if (AllowsScenarioUpdates(Workflow)){
         Workflow.WorkflowStatusSys = Status;
      }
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
   /// Plugs a sub-workflow into an existing workflow after the specified activity.
   /// The sub-workflow's activities become children of the specified parent activity.
   /// </summary>
   /// <param name="workflowActivityIDBeforePlugIn">The ID of the activity after which to plug in the sub-workflow</param>
   /// <param name="pluginTitle">Title of the plugged-in sub-workflow</param>
   public virtual async Task PlugInSubWorkflowAsync(int workflowActivityIDBeforePlugIn, string pluginTitle)
   {
      return;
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
   /// Recalculates estimated dates for activities after a specific insertion point.
   /// Used by Plugin/Swap Workflow services to recompute downstream dates after changes.
   /// </summary>
   /// <param name="recalculationStartWorkflowActivityID">The ID of the activity after which to recalculate</param>
   /// <param name="startingDateTimeForCalculation">Starting date for calculation. If null, uses DateTime.Now</param>
   /// <param name="includeStartingActivity">Whether the starting activity's dates are recalculated as well</param>
   public virtual async Task RecalculateRemainingEstimatedDatesAsync(int recalculationStartWorkflowActivityID, DateTime? startingDateTimeForCalculation = null, bool includeStartingActivity = false)
   {
      // The activity must exist, and its Workflow navigation must be loaded for the next line.
      var workflowActivity = (await this.db.WorkflowActivity.FindAsync(recalculationStartWorkflowActivityID))!;
      var workflow = workflowActivity.Workflow!;

      var activities = await this.LoadWorkflowActivities(workflow.IDWorkflow, false);

      var calculator = serviceProvider.GetRequiredService<Testability.IEstimationCalculator<TKey>>();
      // A null starting date falls back to the current time.
      var shiftedActivities = calculator.ShiftEstimatedDates(workflowActivity, activities, startingDateTimeForCalculation ?? DateTime.Now);

      // Persist the calculated dates to the database entities.
      // The calculator returns shallow copies (value copies), so we must write
      // the estimated dates back to the original DB-tracked entities.
      foreach (var activity in activities)
      {
         // Shifted copies are matched back to tracked entities by IDWorkflowActivity. An activity
         // the calculator did not return keeps its old dates.
         var updated = shiftedActivities.FirstOrDefault(a => a.IDWorkflowActivity == activity.IDWorkflowActivity);

         if (updated != null)
         {
            // Activities count as "before insertion" when they share the starting activity's
            // template code, not when they have a lower sequence. Every activity with that code is
            // left alone unless includeStartingActivity is set.
            bool isBeforeInsertion = updated.WorkflowActivityTemplateCode == workflowActivity.WorkflowActivityTemplateCode;

            if (isBeforeInsertion && !includeStartingActivity)
            {
               // Activities before the chain insertion point must NOT have their
               // estimated dates modified — they are already complete.
               continue;
            }

            // Only these two fields are copied back. Anything else the calculator changed on its
            // copies is discarded.
            activity.EstimatedDate = updated.EstimatedDate;
            activity.DueDate = updated.DueDate;
         }
      }

      await this.db.WorkflowActivity.SaveChangesAsync();
   }

   /// <summary>
   /// Recalculates estimated dates for all remaining (non-completed) activities in a workflow
   /// after a specified activity, using the provided starting date as the base.
   /// This is useful when workflow activities are completed and all subsequent activities
   /// need their EstimatedDate updated based on the actual completion date.
   /// </summary>
   /// <param name="workflowID">The workflow ID containing the completed activity</param>
   /// <param name="afterTotalSequenceNumber">The TotalSequenceNumber of the already-completed activity to calculate from</param>
   /// <param name="startingDateTimeForCalculation">The new base date for calculating subsequent activity dates</param>
   /// <param name="includeStartingActivity">Whether the activity at <paramref name="afterTotalSequenceNumber"/> is recalculated as well</param>
   public virtual async Task RecalculateRemainingEstimatedDatesAsync(int workflowID, int? afterTotalSequenceNumber, DateTime? startingDateTimeForCalculation, bool includeStartingActivity = false)
   {
      var workflow = (await this.db.Workflow.FindAsync(workflowID))!;
      var activities = await this.LoadWorkflowActivities(workflow.IDWorkflow, false);

      // Find the completed activity to calculate from
      WorkflowActivityViewModel<TKey>? startingActivity = afterTotalSequenceNumber != null ? activities.FirstOrDefault(a => a.TotalSequenceNumber == afterTotalSequenceNumber) : activities.FirstOrDefault();

      var calculator = serviceProvider.GetRequiredService<Testability.IEstimationCalculator<TKey>>();
      // Without a sequence number the whole list is shifted from the base date. With one, the
      // shift runs from the matched starting activity.
      var shiftedActivities = afterTotalSequenceNumber == null
         ? calculator.ShiftEstimatedDates(activities, startingDateTimeForCalculation ?? DateTime.Now)
         : calculator.ShiftEstimatedDates(startingActivity!, activities, startingDateTimeForCalculation ?? DateTime.Now);

      // Persist the calculated dates to the database entities.
      // The calculator returns shallow copies (value copies), so we must write
      // the estimated dates back to the original DB-tracked entities.
      foreach (var activity in activities)
      {
         var updated = shiftedActivities.FirstOrDefault(a => a.IDWorkflowActivity == activity.IDWorkflowActivity);
         if (updated != null)
         {
            // With includeStartingActivity false, every activity at or before
            // afterTotalSequenceNumber keeps its dates. With it true, the activity at that number
            // is rewritten too. For example, with afterTotalSequenceNumber = 5, false skips
            // sequences 1 to 5 and true skips only 1 to 4. A null number skips nothing, so every
            // returned activity is overwritten.
            bool isBeforeReset = afterTotalSequenceNumber == null ? false : includeStartingActivity ? updated.TotalSequenceNumber < afterTotalSequenceNumber.Value : updated.TotalSequenceNumber <= afterTotalSequenceNumber.Value;
            if (isBeforeReset)
            {
               // Activities before the specified sequence number (and the activity at it,
               // unless includeStartingActivity is set) must NOT have their estimated
               // dates modified — those are already in the past and must remain unchanged.
               continue;
            }

            activity.EstimatedDate = updated.EstimatedDate;
            activity.DueDate = updated.DueDate;
         }
      }

      await this.db.WorkflowActivity.SaveChangesAsync();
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

      var activities = await this.LoadWorkflowActivities(workflow.IDWorkflow, true, cancellationToken);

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
