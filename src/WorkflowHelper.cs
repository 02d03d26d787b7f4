using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrenia.Common.Models;
using System.Threading.Tasks;
using Talrenia.Common.EFCore;
using System.Threading;
using Talrenia.Workflow.ViewModels;
using Talrenia.Workflow.Actions;
using Talrenia.Workflow.Helpers;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Services;

namespace Talrenia.Workflow
{
    /// <summary>
    /// Exception thrown when the requested workflow template has no activities.
    /// </summary>
    public class WorkflowScenarioNotFoundException : Exception
    {
        public WorkflowScenarioNotFoundException(string message) : base(message) { }
        public WorkflowScenarioNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    public partial class WorkflowHelper<TKey> : IWorkflowHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        private readonly IWorkflowDbContext<TKey> db;
        private readonly IServiceProvider serviceProvider;
        private readonly Microsoft.Extensions.Logging.ILogger Logger;
        private readonly IActivityActionHelperConfigurationService<TKey> activityActionHelperConfigurationService;
        private IWorkflowActivityReferences<TKey> _activityReferences;
        private CurrentActivityRule _activityRule;

        public WorkflowHelper(IWorkflowDbContext<TKey> db, IServiceProvider serviceProvider, Microsoft.Extensions.Logging.ILogger logger)
        {
            this.db = db;
            this.serviceProvider = serviceProvider;
            this.Logger = logger;
            activityActionHelperConfigurationService = serviceProvider.GetRequiredService<IActivityActionHelperConfigurationService<TKey>>();
        }

        /// <summary>
        /// Resolved lazily and cached for the lifetime of this helper. When no
        /// IWorkflowActivityReferences is registered, it falls back to a database-backed instance.
        /// </summary>
        protected virtual IWorkflowActivityReferences<TKey> ActivityReferences =>
            _activityReferences ??= serviceProvider.GetService<IWorkflowActivityReferences<TKey>>() ?? new WorkflowActivityReferences<TKey>(db);

        protected virtual bool ConvertDatesToLocalTime => true;

        protected virtual WorkflowEstimationMode EstimationMode => WorkflowEstimationMode.AllActivitiesUpfront;

        protected virtual EstimatedDateBaseMode EstimatedDateBase => EstimatedDateBaseMode.CompletedDateWithFallback;

        protected virtual EstimatedDateRecalculationMode RecalculationMode => EstimatedDateRecalculationMode.OnCompletionOrMissing;

        protected virtual CurrentActivityMode ActivitySelectionMode => CurrentActivityMode.ParentRemainsCurrent;

        protected virtual ParentCompletionMode ParentCompletionRule => ParentCompletionMode.BackfillDatesFlag;

        /// <summary>
        /// Cached on first use, so ActivitySelectionMode is read only once per helper instance. An
        /// override that changes that mode later has no effect after the first access.
        /// </summary>
        protected virtual CurrentActivityRule ActivityRule => _activityRule ??= new CurrentActivityRule
        {
            Mode = ActivitySelectionMode
        };

        #region Workflow Creation

        /// <summary>
        /// Create a workflow. All datetimes are stored in DB UTC. For datetimes that your user entered with a timezone (for example in Paris+1) here you will need to convert to UTC using your own code. For example, DateTime(2023,01,01 12:14,Kind.Local).ToUniversalTime()
        /// </summary>
        /// <param name="IDWorkflowTamplate"></param>
        /// <param name="PrependPluginScenarioIDList"></param>
        /// <returns></returns>
        public virtual async Task<int> CreateWorkflow(String tableName, TKey idRecord, int IDWorkflowTemplate, String AddUser, List<int> PrependPluginScenarioIDList = null)
        {
            // DateTime.Now is local time, while the summary says stored dates are UTC. Callers
            // that need a UTC start should use the overload that takes AddStartDate.
            return await StartWorkflow(IDWorkflowTemplate, tableName, idRecord, DateTime.Now, PrependPluginScenarioIDList);
        }

        public virtual async Task<int?> CreateWorkflow(String tableName, TKey idRecord, String WorkflowTemplateTitle, String AddUser, List<int> PrependPluginScenarioIDList = null)
        {
            // The template is looked up by Code, not by title. When several rows share the code,
            // the first one the database returns wins. When none match, the method returns null
            // and nothing is created.
            var workflowTemplate = await db.WorkflowTemplate.Where(a => a.Code == WorkflowTemplateTitle).FirstOrDefaultAsync();
            if (workflowTemplate != null)
            {
                return await StartWorkflow(workflowTemplate.IDWorkflowTemplate, tableName, idRecord, DateTime.Now, PrependPluginScenarioIDList);
            }
            return null;
        }



        public virtual async Task ReplaceWorkFlow(string TableName, TKey RecordID, int IDWorkflowTemplate, string AddUser, List<int> PrependPluginScenarioIDList = null)
        {
            // The old workflow is deleted before the new one is created. If creation throws, the
            // record is left with no workflow.
            await DeleteWorkflow(TableName, RecordID);
            await CreateWorkflow(TableName, RecordID, IDWorkflowTemplate, AddUser, PrependPluginScenarioIDList);
        }
        #endregion


        /// <summary>
        /// True when the workflow has an open plugin activity.
        /// </summary>
        public virtual async Task<bool> HasOpenPluginActivityAsync(int WorkflowID, CancellationToken cancellationToken = default)
        {
            var activities = await LoadWorkflowActivities(WorkflowID, true, cancellationToken);
            return ActivityRule.HasOpenPluginActivity(activities);
        }

        /// <summary>
        /// Loads workflow activities for display/edit binding.
        /// </summary>
        public virtual async Task<List<WorkflowActivityViewModel<TKey>>> LoadWorkflowActivities(int WorkflowID, bool ShowPaused, System.Threading.CancellationToken cancellationToken = default)
        {
            // Resolve the workflow first, then load its rows by the requested key.
            var Workflow = await db.Workflow.Where(a => a.IDWorkflow == WorkflowID)
                .Include(a => a.WorkflowActivity)
                .FirstOrDefaultAsync(cancellationToken);
            var grdWorkflowActivity = new List<WorkflowActivityViewModel<TKey>>();
            if (Workflow == null) return grdWorkflowActivity;

            IQueryable<WorkflowData> workflowActivityQuery = from a in db.WorkflowActivity
                                                                                  where a.WorkflowID == WorkflowID
                                                                                  join a2 in db.WorkflowActivityTemplate on a.WorkflowActivityTemplateID equals a2.IDWorkflowActivityTemplate into a2_join
                                                                                  from a2 in a2_join.DefaultIfEmpty()
                                                                                  join pl in db.WorkflowTemplate on a.PluginWorkflowTemplateID equals pl.IDWorkflowTemplate into pl_join
                                                                                  from pl in pl_join.DefaultIfEmpty()
                                                                                  select new WorkflowData
                                                                                  {
                                                                                      WorkflowActivity = a,
                                                                                      WorkflowActivityTemplate = a2,
                                                                                      PluginWorkflowTemplate = pl,
                                                                                  };
            if (ShowPaused == false)
            {
                workflowActivityQuery = from a in workflowActivityQuery
                                        where Workflow.Paused == false
                                        select a;
            }

            #region Update Status
            // Sequence and stage title are re-stamped from the current templates and saved before
            // the grid query runs. The query below is deferred, so it reads the stamped values.
            if (AllowsActivityUpdates(Workflow))
            {
                var updateActivities = await db.WorkflowActivity.Where(a => a.WorkflowID == WorkflowID).ToListAsync(cancellationToken);
                var updateActivityTemplateIDs = updateActivities.Select(a => a.WorkflowActivityTemplateID).Distinct().ToList();
                var updateActivityTemplates = await db.WorkflowActivityTemplate
                    .Where(a => updateActivityTemplateIDs.Contains(a.IDWorkflowActivityTemplate))
                    .ToListAsync(cancellationToken);
                var savedStageTitles = updateActivityTemplates
                    .Select(a => a.WorkflowActivityStageTitle)
                    .Where(a => !String.IsNullOrEmpty(a))
                    .Distinct()
                    .ToList();
                // A stage title is copied onto an activity only if it exists in the stage title
                // table. Unknown titles leave the stored value untouched.
                var knownStages = savedStageTitles.Count == 0
                    ? new HashSet<string>()
                    : (await db.WorkflowActivityStageTitle
                        .Where(a => savedStageTitles.Contains(a.WorkflowActivityStageTitleKey))
                        .Select(a => a.WorkflowActivityStageTitleKey)
                        .ToListAsync(cancellationToken)).ToHashSet();

                foreach (var activity in updateActivities)
                {
                    var template = updateActivityTemplates.FirstOrDefault(a => a.IDWorkflowActivityTemplate == activity.WorkflowActivityTemplateID);
                    var stage = template?.WorkflowActivityStageTitle;

                    if (template != null)
                    {
                        activity.Sequence = template.Sequence ?? activity.Sequence;
                    }

                    if (!String.IsNullOrEmpty(stage) && knownStages.Contains(stage))
                    {
                        activity.WorkflowActivityStageTitle = stage;
                    }
                }

                await db.SaveChangesAsync(cancellationToken);
            }
            #endregion
            // Read saved stage titles only after every activity has been stamped from
            // its current template.
            var grdDataQuery = await workflowActivityQuery.ToListAsync(cancellationToken);
            foreach (WorkflowData data in grdDataQuery)
            {
                grdWorkflowActivity.Add(MapWorkflowActivity(data));
            }

            // The sort is by stage title, then template sequence. CreateOrderBy relies on the list
            // already being in this order.
            grdWorkflowActivity = grdWorkflowActivity.OrderBy(a => a.WorkflowActivityStageTitleTitle).ThenBy(a => a.WorkflowActivityTemplateSequence).ToList();
            WorkflowActivityViewModel<TKey>.CreateOrderBy(grdWorkflowActivity);
            // Dates are cut to whole seconds before any comparison or estimation, so sub-second
            // noise in stored values does not make activities look changed.
            TruncateActivityDates(grdWorkflowActivity);
            //     Get EstimatedDate
            if (UsesTemplateEstimates(Workflow))
            {
                var estimateTemplateIDs = grdWorkflowActivity.Select(a => a.WorkflowActivityTemplateID).Distinct().ToList();
                var activityTemplates = await db.WorkflowActivityTemplate
                    .Where(a => estimateTemplateIDs.Contains(a.IDWorkflowActivityTemplate))
                    .ToListAsync(cancellationToken);
                // The "_Start Workflow" activity's estimate anchors top-level activities, falling
                // back to the workflow start. It is treated as local to the workflow's time zone
                // and converted to UTC. For example, 10:00 in a UTC+1 zone becomes 09:00.
                DateTime? parentEstimatedDate = grdWorkflowActivity.FirstOrDefault(a => a.ActivityTitle == "_Start Workflow")?.EstimatedDate ?? Workflow.StartDate;
                TimeZoneInfo timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(Workflow.TimezoneInfoId ?? TimeZoneInfo.Local.Id);
                parentEstimatedDate = parentEstimatedDate == null ? null : TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(parentEstimatedDate.Value, DateTimeKind.Unspecified), timezoneInfo, TimeZoneInfo.Utc);
                // The loop runs by Sequence so that a parent's estimate is set before its children
                // read it through ParentWorkflowActivityID.
                foreach (var activity in grdWorkflowActivity.OrderBy(a => a.Sequence).ThenBy(a => a.ParentWorkflowActivityID))
                {
                    var activityTemplate = activityTemplates.FirstOrDefault(a => a.IDWorkflowActivityTemplate == activity.WorkflowActivityTemplateID);
                    if (EstimationMode == WorkflowEstimationMode.AllActivitiesUpfront)
                    {
                        var estimatedDateBase = activity.ParentWorkflowActivityID == null ? parentEstimatedDate : grdWorkflowActivity.FirstOrDefault(a => a.IDWorkflowActivity == activity.ParentWorkflowActivityID)?.EstimatedDate;
                        // A completed or skipped activity anchors its own estimate on its
                        // completed or skipped date. The skipped date is checked last, so it wins
                        // when both are set.
                        if (EstimatedDateBase == EstimatedDateBaseMode.CompletedDateWithFallback && activity.IsCompleted && activity.CompletedDate != null)
                        {
                            estimatedDateBase = activity.CompletedDate;
                        }
                        if (EstimatedDateBase == EstimatedDateBaseMode.CompletedDateWithFallback && activity.IsSkipped && activity.SkippedDate != null)
                        {
                            estimatedDateBase = activity.SkippedDate;
                        }
                        if ((RecalculationMode == EstimatedDateRecalculationMode.Always || (RecalculationMode == EstimatedDateRecalculationMode.OnCompletionOrMissing && activity.EstimatedDate == null)) && activityTemplate != null)
                        {
                            // The backfill offsets move the estimate earlier than its base. For
                            // example, a base of day 10 at 10:00 with BackfillDays 2 and
                            // BackfillHours 3 gives day 8 at 07:00. With OnCompletionOrMissing,
                            // only activities with no estimate are recalculated here.
                            activity.EstimatedDate = estimatedDateBase?.AddDays((activityTemplate.BackfillDays??0) * -1).AddHours((activityTemplate.BackfillHours ?? 0) * -1);

                            activity.HoursFrom = activityTemplate.HoursFrom;
                        }

                        activity.EstimatedDate = TruncateToSecond(activity.EstimatedDate);
                    }
                }
            }
            foreach (WorkflowActivityViewModel<TKey> viewModel in grdWorkflowActivity)
            {
                // Parent links are set on the view models here. ResetParentToNotCompleted and the
                // skip logic below walk these links.
                viewModel.Parent = grdWorkflowActivity.FirstOrDefault(a => a.IDWorkflowActivity == viewModel.ParentWorkflowActivityID);
            }

            RuleBasedWorkflowTransitionEngine<TKey>.ResetParentToNotCompleted(grdWorkflowActivity);

            #region Status Workflow
            var toBeSkipped = new List<WorkflowActivityViewModel<TKey>>();
            foreach (var activity in grdWorkflowActivity.Where(a => a.Status != "Skipped").OrderBy(a => a.WorkflowActivityStageTitleTitle).ThenBy(a => a.WorkflowActivityTemplateSequence))
            {
                foreach (var child in activity.ChildrenActivities.Where(a => a.Status != "Skipped"))
                {
                    // Under a completed activity, each unfinished child is marked to be skipped. A
                    // child that is complete but not started has its own unstarted children marked
                    // instead.
                    if (activity.IsCompleted && child.IsCompleted == false)
                    {
                        toBeSkipped.Add(child);
                    }
                    else if (activity.IsCompleted && child.IsStarted == false)
                    {
                        toBeSkipped.AddRange(child.ChildrenActivities.Where(a => a.IsStarted == false));
                    }
                }
            }

            var toBeSkippedParents = toBeSkipped.Select(a => a.ParentWorkflowActivityID).Distinct().ToList();
            foreach (var activityID in toBeSkippedParents)
            {
                // Any activity whose children are all marked is marked as well. This runs once per
                // distinct parent, so skips propagate upward about that many levels. Activities
                // can be added more than once.
                toBeSkipped.AddRange(grdWorkflowActivity.Where(a => a.ChildrenActivities.Count > 0 && a.ChildrenActivities.Where(b => toBeSkipped.Contains(b)).Count() == a.ChildrenActivities.Count));
            }

            foreach (var activity in toBeSkipped)
            {
                // Only the binding value is set here; nothing is saved. The skip takes effect when
                // the grid is posted back through SaveActivities.
                activity.SkippedDateBinding = GetSkippedDateBinding(Workflow, grdWorkflowActivity, activity);
            }
            #endregion Status Workflow

            // Indent levels are computed last because they depend on the final parent links.
            WorkflowActivityViewModel<TKey>.SetIndentLevel(grdWorkflowActivity);
            return grdWorkflowActivity;
        }

        public virtual WorkflowActivityViewModel<TKey> MapWorkflowActivity(WorkflowData data)
        {
            var viewModel = new WorkflowActivityViewModel<TKey>()
            {
                ActivityTitle = data.WorkflowActivityTemplate.Title,
                WorkflowActivityTemplateID = data.WorkflowActivity.WorkflowActivityTemplateID,
                PluginWorkflowTemplateID = data.WorkflowActivity.PluginWorkflowTemplateID,
                PluginWorkflowTemplate = data.PluginWorkflowTemplate,
                CompletedDate = data.WorkflowActivity.CompletedDate,
                CompletedBy = data.WorkflowActivity.CompletedBy,
                SkippedDate = data.WorkflowActivity.SkippedDate,
                WorkflowID = data.WorkflowActivity.WorkflowID,
                Description = data.WorkflowActivityTemplate.Description,
                EstimatedDate = data.WorkflowActivity.EstimatedDate,
                IDWorkflowActivity = data.WorkflowActivity.IDWorkflowActivity,
                StartedDate = data.WorkflowActivity.StartedDate,
                StatusNote = data.WorkflowActivity.StatusNote,
                ParentWorkflowActivityID = data.WorkflowActivity.ParentWorkflowActivityID,
                BackfillDates = data.WorkflowActivity.BackfillDates,
                Blocks = db.WorkflowActivityBlockingLink.Where(b => b.WorkflowActivityID == data.WorkflowActivity.IDWorkflowActivity).Select(b => b.BlocksWorkflowActivityID).ToList(),
                Completes = db.WorkflowActivityCompletionLink.Where(b => b.WorkflowActivityID == data.WorkflowActivity.IDWorkflowActivity).Select(b => b.CompletesWorkflowActivityID).ToList(),
                Sequence = data.WorkflowActivity.Sequence,
                TotalSequence = data.WorkflowActivity.TotalSequence,
                IsReminder = data.WorkflowActivity.IsReminder,
                RepeatingReminder = data.WorkflowActivity.RepeatingReminder,
                EmailTemplateTitle = data.WorkflowActivity.EmailTemplateTitle,
                ContactID = data.WorkflowActivity.ContactID,
                AssignedDate = data.WorkflowActivity.AssignedDate,
                HoursFrom = data.WorkflowActivity.HoursFrom,
                InternalStatusNote = data.WorkflowActivity.InternalStatusNote,
                SourceRecordID = data.WorkflowActivity.SourceRecordID,
                SourceTableName = data.WorkflowActivity.SourceTableName,
                ClosingActivity = data.WorkflowActivity.ClosingActivity,
                TodayOnly = data.WorkflowActivityTemplate.TodayOnly,
                WorkflowActivityTemplateSequence = data.WorkflowActivityTemplate.Sequence
            };
            // This is an extension hook. Overrides receive the fully mapped view model and must
            // return the instance to use.
            return LoadingLoadWorkflowActivitiy(data, viewModel);
        }

        /// <summary>
        /// Called after <see cref="MapWorkflowActivity" /> mapper.
        /// Use case: modifying viewmodels to show extra fields stored in the WorkflowActivity table.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="viewModel"></param>
        /// <returns></returns>
        protected virtual WorkflowActivityViewModel<TKey> LoadingLoadWorkflowActivitiy(WorkflowData data, WorkflowActivityViewModel<TKey> viewModel)
        {
            return viewModel;
        }




        #region SaveActivities

        protected virtual bool AllowsActivityUpdates(IWorkflow<TKey> workflow)
        {
            // Cancelled or paused workflows block activity updates.
            return workflow.WorkflowStatusSys != "Cancelled" && !workflow.Paused;
        }

        protected static void TruncateActivityDates(List<WorkflowActivityViewModel<TKey>> grdWorkflowActivity)
        {
            if (grdWorkflowActivity == null)
            {
                return;
            }

            foreach (var activity in grdWorkflowActivity)
            {
                activity.StartedDate = TruncateToSecond(activity.StartedDate);
                activity.CompletedDate = TruncateToSecond(activity.CompletedDate);
                activity.EstimatedDate = TruncateToSecond(activity.EstimatedDate);
                activity.SkippedDate = TruncateToSecond(activity.SkippedDate);
                activity.AssignedDate = TruncateToSecond(activity.AssignedDate);
            }
        }

        private static DateTime? TruncateToSecond(DateTime? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            // The tick remainder is removed. For example, 12:00:00.750 becomes 12:00:00.000. Kind
            // is preserved.
            return value.Value.AddTicks(-(value.Value.Ticks % TimeSpan.TicksPerSecond));
        }

        #endregion SaveActivities

        public virtual async Task CompleteActivity(int IDWorkflow, String ActivityTitle, DateTime? setDate = null, int? IDWorkflowActivity = null)
        {
            // The template is matched by title across all templates, and the first match is used.
            // An unknown title does nothing.
            var IDWorkflowActivityTemplate = await db.WorkflowActivityTemplate.Where(a => a.Title == ActivityTitle).Select(a => (int?)a.IDWorkflowActivityTemplate).FirstOrDefaultAsync();
            if (IDWorkflowActivityTemplate != null)
            {
                await CompleteActivity(IDWorkflow, (int)IDWorkflowActivityTemplate, IDWorkflowActivity, setDate);
            }
        }



        /// <summary>
        /// Runs the configured actions of every completed activity that has a matching activity template.
        /// </summary>
        protected virtual async Task RunActivityActions(SaveActivitiesResult<TKey> saveActivitiesResult, List<IWorkflowTemplateActivity> dbWorkflowTemplateActivity, IWorkflowTemplate workflowTemplate, IWorkflow<TKey> workflow)
        {
            var actionLogger = serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ActivityActionHelper<TKey>>>();
            var activityActionHelper = new ActivityActionHelper<TKey>(serviceProvider, db, actionLogger, activityActionHelperConfigurationService);
            // Only completed activities with a template in the given list run actions. They run
            // one at a time, in list order.
            foreach (var completedActivity in saveActivitiesResult.CompletedActivities)
            {
                var activityTemplate = dbWorkflowTemplateActivity.Where(a => a.WorkflowActivityTemplateID == completedActivity.WorkflowActivityTemplateID).FirstOrDefault();
                if (activityTemplate != null)
                {
                    await activityActionHelper.RunActions(workflowTemplate, activityTemplate, workflow, completedActivity);
                }
            }
        }

        protected virtual Task BeforeRunActivityActions(SaveActivitiesResult<TKey> saveActivitiesResult, List<IWorkflowTemplateActivity> dbWorkflowTemplateActivity, IWorkflowTemplate workflowTemplate, IWorkflow<TKey> workflow)
        {
            return Task.CompletedTask;
        }

        protected virtual Task AfterRunActivityActions(SaveActivitiesResult<TKey> saveActivitiesResult, List<IWorkflowTemplateActivity> dbWorkflowTemplateActivity, IWorkflowTemplate workflowTemplate, IWorkflow<TKey> workflow)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Invoked after activity completion. Override to notify external systems.
        /// </summary>
        protected virtual Task NotifyExternalSystemsAsync(SaveActivitiesResult<TKey> saveActivitiesResult, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }
    }

}
