// Members of WorkflowHelper<TKey> from WorkflowHelper.cs that are written against another
// version of the data model (DBWorkflow, string WorkflowID, ScenarioDefinitions, WorkflowActivityRepository,
// WorkflowActionHelper). Moved here unchanged and left out of the build; see README.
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
    public partial class WorkflowHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Create a workflow. All datetimes are stored in DB UTC. For datetimes that your user entered with a timezone (for example in Paris+1) here you will need to convert to UTC using your own code. For example, DateTime(2023,01,01 12:14,Kind.Local).ToUniversalTime()
        /// </summary>
        /// <param name="IDWorkflowTemplate"></param>
        /// <param name="AddStartDate"></param>
        /// <param name="PrependPluginScenarioIDList"></param>
        /// <returns></returns>
        public virtual async Task<int> CreateWorkflow(String tableName, TKey idRecord, int IDWorkflowTemplate, DateTime AddStartDate, String AddUser, List<int> PrependPluginScenarioIDList = null)
        {
            // AtPK pairs the table name with the record key, and the new workflow row takes its
            // TableName and IDRecord from that object rather than from the raw arguments.
            var atPK = new AtPK<TKey>(tableName, idRecord);
            // Template activities are loaded here only to prove that the template has any. The
            // date argument is null, and the rows are not used again in this method.
            var activities = await GetScenarioActivitiesData(IDWorkflowTemplate, null);
            // The exception is raised before anything is written, so an empty template never
            // leaves a workflow row behind.
            if (activities.Length == 0)
            {
                throw new WorkflowScenarioNotFoundException($"Workflow template (IDWorkflowTemplate: {IDWorkflowTemplate}) requested but no activities found in database. ");
            }

            // Every new workflow starts with WorkflowStatusSys "In Progress". WorkflowSave later
            // rewrites that value from StatusTypeID and CancelledDate.
            var workFlow = new DBWorkflow<TKey>
            {
                TableName = atPK.TableName,
                IDRecord = atPK.IDRecord,
                IDWorkflowTemplate = IDWorkflowTemplate,
                WorkflowStatusSys = "In Progress"
            };

            workFlow.StartDate = AddStartDate;
            // The workflow is saved on its own first so the database assigns IDWorkflow.
            // AddWorkflowActivites needs that key to find the row with SingleAsync and to stamp it
            // on each activity.
            db.Add(workFlow);
            await db.SaveChangesAsync();


            // Activity rows are created here only when PrependPluginScenarioIDList has at least
            // one entry. A null or empty list returns a workflow with no activities.
            if (PrependPluginScenarioIDList != null && PrependPluginScenarioIDList.Count > 0)
            {
                // The (int)(object) cast unboxes the record key, so it throws InvalidCastException
                // unless TKey is int.
                await AddWorkflowActivites(workFlow.IDWorkflow, atPK.TableName, (int)(object)atPK.IDRecord);
            }

            // IDWorkflow was filled in by the SaveChangesAsync call above.
            return workFlow.IDWorkflow;
        }
        public virtual async Task DeleteWorkflow(int idWorkFlow)
        {
            // The activity collection is loaded with the workflow so that both can be marked for
            // removal and deleted in a single SaveChangesAsync.
            var Workflow = await db.DBWorkflow.Include(a => a.WorkflowActivity).Where(a => a.IDWorkflow == idWorkFlow).FirstOrDefaultAsync();
            // An unknown ID returns quietly, so deleting the same workflow twice does no harm.
            if (Workflow == null)
            {
                return;
            }
            db.Remove(Workflow);
            // The children are removed explicitly as well as the parent, so their deletion does
            // not depend on how the relationship's cascade is configured.
            db.RemoveRange(Workflow.WorkflowActivity);
            await db.SaveChangesAsync();
        }
        /// <summary>
        /// Create a Workflow Activity. All datetimes are stored in DB UTC. For datetimes that your user entered with a timezone (for example in Paris+1) here you will need to convert to UTC using your own code. For example, DateTime(2023,01,01 12:14,Kind.Local).ToUniversalTime()
        /// </summary>
        /// <param name="WorkflowID"></param>
        /// <param name="tableName"></param>
        /// <param name="idRecord"></param>
        /// <returns></returns>
        public virtual async Task AddWorkflowActivites(int WorkflowID, string tableName, int idRecord)
        {
            // SingleAsync throws if the workflow row does not exist, so this method may only run
            // after the workflow has been saved.
            var workflow = await db.DBWorkflow.Where(a => a.IDWorkflow == WorkflowID).SingleAsync();
            // A RecordWorkflow row for the same table and record is optional. When it has an
            // EstimatedDate, that date replaces the workflow StartDate as the base for every
            // estimate below.
            var recordWorkflow = await db.RecordWorkflow.Where(a => a.TableName == tableName && a.IDRecord == idRecord).FirstOrDefaultAsync();
            DateTime? parentEstimatedDate = workflow.StartDate;
            // The order is the record's EstimatedDate first, then the workflow StartDate. For
            // example, StartDate 1 March with a record estimate of 10 March gives a base of 10
            // March. If neither date exists, the base stays null.
            if (recordWorkflow?.EstimatedDate != null)
            {
                parentEstimatedDate = recordWorkflow.EstimatedDate.Value;
            }
            else if (workflow.StartDate != null)
            {
                parentEstimatedDate = workflow.StartDate.Value;
            }
            // The view models come back with null ID arrays replaced by empty arrays and nullable
            // flags and sequences defaulted, so the loop below needs no null checks on those
            // fields.
            var activities = await GetScenarioActivities(workflow.IDWorkflowTemplate, parentEstimatedDate);
            // If the template has lost all its activities since the workflow was created, the
            // method throws before any activity row is added.
            if (activities.Length == 0)
            {
                throw new WorkflowScenarioNotFoundException($"Workflow template (IDWorkflowTemplate: {workflow.IDWorkflowTemplate}) requested but no activities found in database. ");
            }

            // Each template activity yields at most one new activity row, in the order that
            // GetScenarioActivities returns them.
            foreach (WorkflowTemplateActivityViewModel activity in activities)
            {
                // Event activities are plugin entry points, not workflow steps. The real
                // steps live in their own IDWorkflow.
                if (activity.EventWorkflowTemplateID != null)
                    continue;
                // The start date stays null unless the DaysFrom branch sets it. A top-level
                // activity's estimate defaults to the workflow StartDate, and a child's is left
                // null so the branches below can resolve it.
                var newActivityStartDate = default(DateTime?);
                DateTime? newActivityEstimatedDate = activity.ParentWorkflowActivityID == null ? workflow.StartDate : null;

                // With DaysFrom set, the activity is scheduled relative to the most recent of its
                // upstream activities. The IDs in ActivitiesCompleted are compared with
                // IDWorkflowActivity values.
                if (activity.DaysFrom != null)
                {
                    var upStreamCompleteActivities = activity.ActivitiesCompleted ?? Array.Empty<int>();
                    // Only the filter runs in the database. AsEnumerable moves the ordering by
                    // completed-or-started date into memory, and that ordering picks the latest
                    // upstream row.
                    var upStreamedActivities = db.DBWorkflowActivity
                        .Where(a => upStreamCompleteActivities.Contains(a.IDWorkflowActivity))
                        .AsEnumerable()
                        .OrderByDescending(a => a.CompletedDate ?? a.StartedDate)
                        .FirstOrDefault();
                    // The start date falls back from the upstream CompletedDate to its StartedDate
                    // and then to the base date. If the base date is also null, Value on the next
                    // line throws.
                    newActivityStartDate = (upStreamedActivities?.CompletedDate ?? upStreamedActivities?.StartedDate) ?? parentEstimatedDate;
                    // The offsets are added forward. For example, an upstream completion at 5
                    // March 09:00 with DaysFrom 2 and HoursFrom 3 gives an estimate of 7 March
                    // 12:00. A null HoursFrom counts as zero.
                    newActivityEstimatedDate = newActivityStartDate.Value.AddDays((activity.DaysFrom ?? 0) * +1).AddHours((activity.HoursFrom ?? 0) * +1);
                }
                else if (newActivityEstimatedDate == null)
                {
                    // A child activity takes the estimate of an existing activity built from the
                    // same template for this workflow, table and record. If none exists, it takes
                    // the base date.
                    if (activity.ParentWorkflowActivityID != null)
                    {
                        var addwWorkflowActivityEstimatedDate = (await db.WorkflowActivity.Where(a => a.WorkflowActivityTemplateID == activity.WorkflowActivityTemplateID && a.WorkflowID == WorkflowID && a.SourceRecordID == idRecord && a.SourceTableName == tableName).FirstOrDefaultAsync())?.EstimatedDate;
                        newActivityEstimatedDate = addwWorkflowActivityEstimatedDate ?? parentEstimatedDate;
                    }
                    else
                    {
                        // This covers a top-level activity whose workflow has no StartDate, so it
                        // falls back to the RecordWorkflow estimate.
                        newActivityEstimatedDate = parentEstimatedDate;
                    }
                }

                // Key mappings are as follows. WorkflowID is stored as a string, and
                // ParentWorkflowActivityID still holds a template ID at this point. The
                // ID_START_WORKFLOW activity is marked started at the base date, every row starts
                // queued through InternalStatusNote, and ClosingActivity is stored as "1" or null.
                DBWorkflowActivity workflowActivity = new DBWorkflowActivity
                {
                    WorkflowID = WorkflowID.ToString(),
                    WorkflowActivityTemplateID = activity.IDWorkflowActivityTemplate,
                    Sequence = activity.Sequence,
                    WorkflowActivityStageTitle = activity.WorkflowActivityStageTitle,
                    SourceTableName = tableName,
                    SourceRecordID = (int)(object)idRecord,
                    StatusNote = activity.Title,
                    Description = activity.Description,
                    SkippedDate = null,
                    StartedDate = activity.IDWorkflowActivityTemplate == ActivityReferences.ID_START_WORKFLOW ? parentEstimatedDate : newActivityStartDate,
                    CompletedDate = null,
                    CompletedBy = null,
                    ParentWorkflowActivityID = activity.ParentWorkflowActivityID,
                    BackfillDates = activity.BackfillDates,
                    EstimatedDate = newActivityEstimatedDate,
                    TotalSequence = activity.TotalSequence,
                    IsReminder = activity.IsReminder,
                    RepeatingReminder = activity.RepeatingReminder,
                    ContactID = activity.ContactID,
                    AssignedDate = default,
                    HoursFrom = activity.HoursFrom,
                    EmailTemplateTitle = activity.EmailTemplateTitle,
                    InternalStatusNote = StaticPluginSettings.StatusWorkflowActivityQueued,
                    ClosingActivity = activity.ClosingActivity ? "1" : null
                };

                // AddAsync only begins tracking the row. Nothing is written until the
                // SaveChangesAsync after the loop.
                await db.WorkflowActivity.AddAsync(workflowActivity);
            }
            // This first save gives every new row its IDWorkflowActivity, and the parent remapping
            // below depends on those IDs.
            await db.SaveChangesAsync();

            // Now, save decendents.
            foreach (DBWorkflowActivity returnActivity in db.DBWorkflowActivity.Local.Where(a => a.ParentWorkflowActivityID != null && a.IDWorkflowActivity == default))
            {
                // The stored template ID is replaced with the instance ID of the row built from
                // that template for the same workflow, record and table. SingleOrDefault throws
                // when two rows match, and a null result throws on the IDWorkflowActivity access.
                returnActivity.ParentWorkflowActivityID = db.DBWorkflowActivity.Where(a => returnActivity.ParentWorkflowActivityID == a.WorkflowActivityTemplateID && a.WorkflowID == WorkflowID.ToString() && a.SourceRecordID == (int)(object)idRecord && a.SourceTableName == tableName).SingleOrDefault().IDWorkflowActivity;
            }
            // A second save writes the remapped parent IDs.
            await db.SaveChangesAsync();
        }
        /// <summary>
        /// Activity Template holds a workflow?, load the workflow.
        /// ex. Close Service Repair.
        /// If the activity is a plugin activity, the activity is associated with a different workflow.
        /// ex. Tracking Plugin Workflow (ParentWorkflowID-Tracking, SourceTable-Tracking, SourceRecordID-TrackingID).
        /// </summary>
        /// <param name="IDWorkflowTemplate"></param>
        /// <param name="ParentEstimateDate"></param>
        /// <returns>list of workflow view models for the specified workflow ID sorted by sequence</returns>
        public virtual async Task<WorkflowTemplateActivityViewModel[]> GetScenarioActivities(int IDWorkflowTemplate, DateTime? ParentEstimatedDate)
        {
            // The raw rows come from GetScenarioActivitiesData with a null date, and each row is
            // projected into a view model.
            var rows = await GetScenarioActivitiesData(IDWorkflowTemplate, null);
            // Null arrays become empty arrays, and nullable bools become false. Sequence and
            // TotalSequence default to 0, and a null EmailTemplate becomes String.Empty. DaysFrom,
            // HoursFrom and ParentWorkflowActivityID keep their nulls, because
            // AddWorkflowActivites branches on them.
            return rows.Select(a => new WorkflowTemplateActivityViewModel
            {
                IDWorkflowActivityTemplate = a.IDWorkflowActivityTemplate,
                Title = a.Title,
                ActivitiesCompleted = a.ActiviesCompleted ?? Array.Empty<int>(),
                ActivitiesSkipped = a.ActiviesSkipped ?? Array.Empty<int>(),
                AddDays = a.AddDays,
                AddToNavigatorUser = a.AddToNavigatorUser,
                BackfillDates = a.BackfillDates,
                BackfillDays = a.BackfillDays,
                BackfillHours = a.BackfillHours,
                ClosingActivity = a.ClosingActivity ?? false,
                HidePreviousActivity = a.HidePreviousActivity,
                BlocksWorkflowActivityIDList = a.BlocksWorkflowActivityIDList ?? Array.Empty<int>(),
                CompleteBlockedWorkflowActivity = a.CompleteBlockedWorkflowActivity ?? false,
                DataMappingFunctionName = a.DataMappingFunctionName,
                DaysFrom = a.DaysFrom,
                HoursFrom = a.HoursFrom,
                DescribeActivity = a.DescribeActivity,
                Description = a.Description,
                EmailTemplateTitle = a.EmailTemplate ?? String.Empty,
                EventWorkflowTemplateID = a.EventWorkflowTemplate,
                IDWorkflowTemplate = a.IDWorkflowTemplate,
                IsPluginEntry = a.IsPluginEntry,
                WorkflowActivityStageTitle = a.WorkflowActivityStageTitle,
                ParentWorkflowActivityID = a.ParentWorkflowActivityID,
                RepeatingReminder = a.RepeatingReminder,
                RequiresApproval = a.RequiresApproval ?? false,
                SendEmail = a.SendEmail ?? false,
                Sequence = a.Sequence ?? 0,
                TodayOnly = a.TodayOnly ?? false,
                TotalSequence = a.TotalSequence ?? 0,
                WebConfirmCompleted = a.WebConfirmCompleted ?? false
            }).ToArray();
        }

        /// <summary>
        /// Each definition returned by ScenarioDefinitions.ActivitiesFor is copied field by field
        /// into a new WorkflowTemplateActivityData. Task.WhenAll keeps the results in the order of
        /// the source sequence.
        /// </summary>
        public virtual async Task<WorkflowTemplateActivityData[]> GetScenarioActivitiesData(int IDWorkflowTemplate, DateTime? ParentEstimatedDate)
        {
            // the ScenarioActivities passed in are a snapshot.
            // Because this workflow should remain on the template during its life, any changes are ignored

            var rows = (await Task.WhenAll(ScenarioDefinitions.ActivitiesFor(IDWorkflowTemplate)
                .Select(async a => new WorkflowTemplateActivityData
                {
                    IDWorkflowActivityTemplate = a.IDWorkflowActivityTemplate,
                    IDWorkflowTemplate = a.IDWorkflowTemplate,
                    Title = a.Title,
                    WorkflowActivityStageTitle = a.WorkflowActivityStageTitle,
                    ActiviesCompleted = a.ActiviesCompleted,
                    ActiviesSkipped = a.ActiviesSkipped,
                    AddDays = a.AddDays,
                    AddToNavigatorUser = a.AddToNavigatorUser,
                    BackfillDates = a.BackfillDates,
                    BackfillDays = a.BackfillDays,
                    BackfillHours = a.BackfillHours,
                    ClosingActivity = a.ClosingActivity,
                    HidePreviousActivity = a.HidePreviousActivity,
                    BlocksWorkflowActivityIDList = a.BlocksWorkflowActivityIDList,
                    CompleteBlockedWorkflowActivity = a.CompleteBlockedWorkflowActivity,
                    DataMappingFunctionName = a.DataMappingFunctionName,
                    DaysFrom = a.DaysFrom,
                    HoursFrom = a.HoursFrom,
                    DescribeActivity = a.DescribeActivity,
                    Description = a.Description,
                    EmailTemplate = a.EmailTemplate,
                    EventWorkflowTemplate = a.EventWorkflowTemplate,
                    IsPluginEntry = a.IsPluginEntry,
                    ParentWorkflowActivityID = a.ParentWorkflowActivityID,
                    RepeatingReminder = a.RepeatingReminder,
                    RequiresApproval = a.RequiresApproval,
                    SendEmail = a.SendEmail,
                    Sequence = a.Sequence,
                    TodayOnly = a.TodayOnly,
                    TotalSequence = a.TotalSequence,
                    WebConfirmCompleted = a.WebConfirmCompleted,
                }))).ToArray();
            // When the template has no definitions, the array is empty, and the callers above
            // treat that case as a missing template.
            return rows;
        }
        public virtual async Task BackfillTotalSequence(CancellationToken cancellationToken)
        {
            // The first pass takes every workflow that either has no CompletedDate or has no
            // TotalSequence, whatever its start date.
            var workflows = await db.DBWorkflow.Where(a => a.CompletedDate == null || a.TotalSequence == null).ToListAsync(cancellationToken);
            while (workflows.Count > 0)
            {
                foreach (var workflow in workflows)
                {
                    // WorkflowID is stored as a string, so the integer key is converted for the
                    // comparison. The template is included because the TotalSequence fallback
                    // below reads it.
                    var activities = await db.DBWorkflowActivity.Where(a => a.WorkflowID == workflow.IDWorkflow.ToString()).Include(a => a.WorkflowActivityTemplate).ToListAsync(cancellationToken);
                    // Max over nullable dates ignores nulls and returns null for a workflow with
                    // no activities.
                    var maxDate = activities.Max(a => a.CompletedDate ?? a.StartedDate);
                    // A workflow counts as complete only when every activity has a CompletedDate,
                    // and it then takes the latest of those dates in UTC. With no activities, the
                    // counts match, but Max is null, so CompletedDate stays null.
                    workflow.CompletedDate = activities.Count == activities.Count(a => a.CompletedDate != null) ? (DateTime?)activities.Max(a => a.CompletedDate)?.ToUniversalTime() : null;
                    // An unfinished workflow whose latest activity date is more than a day old is
                    // closed at that date. For example, a last start three days ago becomes the
                    // workflow's CompletedDate.
                    if (workflow.CompletedDate == null && maxDate != null && maxDate < DateTime.Now.AddDays(-1))
                    {
                        workflow.CompletedDate = maxDate;
                    }
                    // The activities' own highest TotalSequence wins. Otherwise, the template's
                    // highest TotalSequence is added to IDWorkflow; Int32.GetHashCode returns the
                    // value itself, so a template maximum of 12 and IDWorkflow 40 store 52.
                    workflow.TotalSequence = activities.Max(a => a.TotalSequence) ?? (activities.Max(a => a.WorkflowActivityTemplate.TotalSequence) + workflow.IDWorkflow)?.GetHashCode();
                    // A zero total is stored as null, so the workflow still matches the
                    // TotalSequence == null filter on the next pass.
                    if ((workflow.TotalSequence ?? 0) == 0)
                    {
                        workflow.TotalSequence = null;
                    }
                    // Each workflow is saved on its own, so work already done is kept if the token
                    // is cancelled midway.
                    await db.SaveChangesAsync(cancellationToken);
                }
                // Later passes reload the same filter, and the next line narrows it.
                workflows = (await db.DBWorkflow.Where(a => a.CompletedDate == null || a.TotalSequence == null).ToListAsync(cancellationToken));
                // Only workflows started more than five days ago in UTC are kept. A null StartDate
                // makes the comparison false, so those rows drop out, and the loop ends only when
                // this list is empty.
                workflows = workflows.Where(a => a.StartDate?.ToUniversalTime() < DateTime.UtcNow.AddDays(-5)).ToList();
                // Thread.Sleep blocks the calling thread for half a second between passes. The
                // cancellation token is only observed by the EF calls.
                System.Threading.Thread.Sleep(500);
            }
        }



        public virtual async Task BackfillCurrentWorkflowActivity(CancellationToken cancellationToken)
        {
            // The templates' CurrentActivityID values are gathered first so that their activity
            // templates can be loaded in one query.
            var currentActivityIDs = (await db.WorkflowTemplate.Where(a => a.CurrentActivityID != null).ToListAsync(cancellationToken)).Select(a => a.CurrentActivityID.Value);
            var currentActivities = await db.WorkflowActivityTemplate.Where(a => currentActivityIDs.Contains(a.IDWorkflowActivityTemplate)).ToArrayAsync(cancellationToken);
            // Each template with a current activity is handled in turn, against the activity
            // templates loaded above.
            foreach (var workflowTemplate in db.WorkflowTemplate.Where(a => a.CurrentActivityID != null))
            {
                var currentActivity = currentActivities.Where(a => a.IDWorkflowActivityTemplate == workflowTemplate.CurrentActivityID).FirstOrDefault();
                // A workflow qualifies if it is still open, with no completion, cancellation or
                // function-error date, and if it started within 60 whole days of now in either
                // direction. A null StartDate counts as now.
                foreach (var workflow in db.DBWorkflow.Where(a => a.IDWorkflowTemplate == workflowTemplate.IDWorkflowTemplate && Math.Abs((a.StartDate??DateTime.UtcNow).Subtract(DateTime.UtcNow).Days) < 60 && (a.CompletedDate == null && a.CancelledDate == null && a.CancelledFunctionErrorDate == null)))
                {
                    // This is the workflow's instance of the template's current activity. A
                    // workflow that never created that instance is skipped.
                    var workflowActivity = db.WorkflowActivity.Where(a => a.WorkflowID == workflow.IDWorkflow.ToString() && a.WorkflowActivityTemplateID == currentActivity.IDWorkflowActivityTemplate).FirstOrDefault();
                    if (workflowActivity == null)
                    {
                        continue;
                    }
                    // Only unexported DEActivity rows whose ActivityTitle equals the workflow
                    // template Title are touched. Once ExportDate is set, a later workflow of the
                    // same template no longer matches them, so the first workflow with an instance
                    // claims them.
                    foreach (DEActivity? activity in db.DEActivity.Where(a => a.ActivityTitle == workflowTemplate.Title && a.ExportDate == null))
                    {
                        // Each matched row is overwritten with the current activity's text and the
                        // instance ID, and is marked exported now with any earlier error cleared.
                        activity.Title = currentActivity.Title;
                        activity.Description = currentActivity.Description;
                        activity.ExportDate = DateTime.Now;
                        activity.ActivityId = workflowActivity.IDWorkflowActivity;
                        activity.ExportError = null;
                        activity.Exported = true;
                        activity.ActivityCompleted = workflowActivity.CompletedDate != null;
                        if (workflowActivity.CompletedDate != null)
                        {
                            // The completion note is written only for completed instances, and an
                            // existing note is otherwise left as it was.
                            activity.ActivityNote = "Status: Completed by " + workflowActivity.CompletedBy;
                        }
                        activity.WorkflowDBIndex = default!;
                    }
                    // Changes are saved once per workflow, covering all DEActivity rows updated
                    // for it.
                    await db.SaveChangesAsync(cancellationToken);
                }
                // A 200 ms blocking pause separates templates.
                System.Threading.Thread.Sleep(200);
            }
        }
        public virtual async Task<SaveActivitiesResult<TKey>> SaveActivities(IWorkflow<TKey> Workflow, List<WorkflowActivityViewModel<TKey>> grdWorkflowActivity)
        {
            // The cast to DBWorkflow<TKey> throws if the workflow passed in is another IWorkflow
            // implementation.
            var result = new SaveActivitiesResult<TKey>() { dbWorkflow = (DBWorkflow<TKey>)Workflow };
            result.ModifiedActivities = new List<IWorkflowActivity<TKey>>();
            result.CompletedActivities = new List<IWorkflowActivity<TKey>>();
            // A cancelled or paused workflow returns at once with cancelWork set, before any
            // activity is loaded or changed.
            if (!(Workflow.WorkflowStatusSys != "Cancelled" && Workflow.Paused == false))
            {
                result.cancelWork = true;
                return result;
            }
            // The grid is reordered by Sequence and stored on the result, so the caller sees the
            // order that was processed.
            grdWorkflowActivity = result.grdWorkflowActivity = grdWorkflowActivity.OrderBy(a => a.Sequence).ToList();

            // These are all persisted activities of the workflow, with their parents loaded. The
            // same list is shared by both repositories and by the retry lookup at the end.
            List<IWorkflowActivity<TKey>> dbWorkflowActivity = await db.WorkflowActivity.Include(a => a.ParentActivity).Where(a => a.WorkflowID == Workflow.IDWorkflow.ToString()).ToListAsync();
            List<IWorkflowTemplateActivity> dbWorkflowTemplateActivity = await db.WorkflowActivityTemplate.Where(a => a.IDWorkflowTemplate == Workflow.IDWorkflowTemplate).ToListAsync();

            // The repository's base date falls back from StartDate to PersistedAt and then to the
            // current UTC time.
            WorkflowActivityRepository<TKey> activityRepository = new WorkflowActivityRepository<TKey>(db, dbWorkflowActivity, dbWorkflowTemplateActivity, Workflow.StartDate ?? Workflow.PersistedAt ?? DateTime.UtcNow);
            activityRepository.SetRuleAccess(Workflow);
            // Bind the plugin template directly from the persisted activity.
            foreach (var existingActivity in grdWorkflowActivity)
            {
                // Object.Equals compares the IDs as boxed values, so grid rows with no persisted
                // match are simply left alone.
                var persisted = dbWorkflowActivity.FirstOrDefault(a =>
                    Object.Equals(a.IDWorkflowActivity, existingActivity.IDWorkflowActivity));
                if (persisted?.PluginWorkflowTemplateID != null)
                {
                    existingActivity.EventWorkflowTemplateID = persisted.PluginWorkflowTemplateID;
                    existingActivity.IsPluginEntry = persisted.IsPluginEntry;
                }
            }

            // Only persist the dates that could have changed in memory — skip the rest.
            activityRepository.PersistedSelect<DateTime?>(a => a.EstimatedDate);
            activityRepository.PersistedSelect<DateTime?>(a => a.SkippedDate);
            activityRepository.PersistedSelect<DateTime?>(a => a.AssignedDate);
            activityRepository.PersistedSelect<DateTime?>(a => a.StartedDate);
            activityRepository.PersistedSelect<DateTime?>(a => a.CompletedDate);
            activityRepository.SkipPersistance((rows) =>
            {
                rows.Select(a => a.WorkflowActivityTemplate);
            });

            // Estimated dates are recalculated only when the workflow uses template estimates.
            // Otherwise, the grid dates are saved as the client sent them.
            if (UsesTemplateEstimates(Workflow))
            {
                // Null parent IDs sort first, so within one Sequence the top-level activities are
                // handled before their children.
                foreach (var activity in grdWorkflowActivity.OrderBy(a => a.Sequence).ThenBy(a => a.ParentWorkflowActivityID))
                {
                    // Without a matching template the recalculation below is skipped, but the
                    // truncation and stage update still run.
                    var activityTemplate = dbWorkflowTemplateActivity.Where(a => a.IDWorkflowActivityTemplate == activity.WorkflowActivityTemplateID).FirstOrDefault();

                    // Dates change only in the AllActivitiesUpfront mode, while SetActivityStage
                    // runs in every mode.
                    if (EstimationMode == WorkflowEstimationMode.AllActivitiesUpfront)
                    {
                        // The base is the parent's estimate, or else the workflow StartDate.
                        var estimatedDateBase = activity.Parent?.EstimatedDate ?? Workflow.StartDate;
                        // In CompletedDateWithFallback mode, a completion date replaces the base.
                        // The skipped check comes after it, so for an activity that is both, the
                        // skipped date wins.
                        if (EstimatedDateBase == EstimatedDateBaseMode.CompletedDateWithFallback && activity.IsCompleted && activity.CompletedDate != null)
                        {
                            estimatedDateBase = activity.CompletedDate;
                        }
                        if (EstimatedDateBase == EstimatedDateBaseMode.CompletedDateWithFallback && activity.IsSkipped && activity.SkippedDate != null)
                        {
                            estimatedDateBase = activity.SkippedDate;
                        }
                        // The estimate is recomputed when the mode is Always, or when the mode is
                        // OnCompletionOrMissing and no estimate exists yet. An activity whose
                        // CompletedBy is "1" always keeps its estimate.
                        if ((RecalculationMode == EstimatedDateRecalculationMode.Always || (RecalculationMode == EstimatedDateRecalculationMode.OnCompletionOrMissing && activity.EstimatedDate == null)) && ("1".Equals(activity.CompletedBy) == false) && activityTemplate != null)
                        {
                            // The backfill offsets are subtracted. For example, a base of 20 March
                            // 10:00 with BackfillDays 2 and BackfillHours 4 gives 18 March 06:00,
                            // and a null base gives a null estimate.
                            activity.EstimatedDate = estimatedDateBase?.AddDays((activityTemplate.BackfillDays ?? 0) * -1).AddHours((activityTemplate.BackfillHours ?? 0) * -1);
                            activity.HoursFrom = activityTemplate.HoursFrom;
                        }

                        // Both dates go through TruncateToSecond whether or not they were
                        // recalculated.
                        activity.EstimatedDate = TruncateToSecond(activity.EstimatedDate);
                        activity.SkippedDate = TruncateToSecond(activity.SkippedDate);
                    }

                    await SetActivityStage(activity);
                }
            }
            
            #region Update Status
            // Only workflows that AllowsActivityUpdates accepts reach the save. The others return
            // with cancelWork set.
            if (AllowsActivityUpdates(Workflow))
            {
                // Transient actions may write the instance in place. Lookup cache values
                // must not survive the server action.
                activityRepository.InvalidateCache();
                // Resolve typed activity references once from configured lookup values.
                var wfRepository = new WorkflowActivityRepository<TKey>(db, dbWorkflowActivity, dbWorkflowTemplateActivity, Workflow.StartDate ?? Workflow.PersistedAt ?? DateTime.UtcNow);
                var references = await ActivityReferences.Resolve(Workflow);
                references.ApplyTo(Workflow);
                var helperHelper = new WorkflowActionHelper<TKey>(serviceProvider, wfRepository);
                // Run the read tier explicitly; the write tier runs after the handlers
                // below are configured.
                await helperHelper.RunDatabaseComponentsAsync(databaseOnly: true);

                // Completions raised for already-loaded rows are captured here and retried
                // once after the loop, against the instances that are persisted by then.
                var completedActivityRetry = new List<(WorkflowActivityViewModel<TKey> activity, DBWorkflowActivity dbActivity)>();
                // Any completion that arrives with a database row is queued for the retry below.
                // New-flow completions also file an error reminder carrying the helper's last
                // exception.
                helperHelper.OnComplete += (obj, a, dbActivity, isNewFlowActivity) =>
                {
                    if (dbActivity != null)
                        completedActivityRetry.Add(((WorkflowActivityViewModel<TKey>)a, dbActivity));

                    if (!isNewFlowActivity)
                    {
                        return;
                    }

                    // SupportLink is LastExceptionUrl, or an empty string, followed by the
                    // activity ID and "&ns=SourceRecordID".
                    var errorReminder = new ReminderActivity<TKey>
                    {
                        Title = "Error processing function for Workflow Activity IDWorkflowActivity: " + ((WorkflowActivityViewModel<TKey>)a).IDWorkflowActivity + ": Workflow Activity Template: " + ((WorkflowActivityViewModel<TKey>)a).ActivityTitle + ", exception: " + helperHelper.LastException,
                        Description = "Something outside the workflow failed after this activity completed. Review the support link for the exception details.",
                        WorkflowActivityID = ((WorkflowActivityViewModel<TKey>)a).IDWorkflowActivity,
                        AddDate = DateTime.Now,
                        AddUser = "System",
                        IsReminder = false,
                        RecordID = Workflow.IDWorkflow.ToString(),
                        TableName = "WorkflowActivity",
                        RuleKey = nameof(helperHelper.OnComplete),
                        RepeatingReminder = false,
                        SupportLink = (helperHelper.LastExceptionUrl ?? String.Empty) + ((WorkflowActivityViewModel<TKey>)a).IDWorkflowActivity + "&ns=SourceRecordID"
                    };
                    // The reminder task is started and not awaited, so SaveActivities returns
                    // without waiting for the reminder to be written.
                    Task.Factory.StartNew(async () =>
                    {
                        await WorkflowReminder.CreateReminder(Workflow.IDWorkflow.ToString(), errorReminder);
                    });
                };

                // Transactional write-tier handlers must be configured before SaveActivitiesAsync.
                await helperHelper.RunDatabaseComponentsAsync(transactional: true, databaseOnly: false);
                // The first save writes the grid changes, and SetWindowsForAllActivities then
                // works on the persisted rows that also appear in the grid.
                await activityRepository.SaveActivitiesAsync();
                helperHelper.SetWindowsForAllActivities(dbWorkflowActivity.Where(a => grdWorkflowActivity.Select(b => b.IDWorkflowActivity).Contains(a.IDWorkflowActivity)).ToArray(), dbWorkflowTemplateActivity);
                // A second save writes whatever SetWindowsForAllActivities changed.
                await activityRepository.SaveActivitiesAsync();

                // Re-raise completions that were dropped, now that the instances exist.
                if (completedActivityRetry.Count > 0)
                {
                    // The set ensures that each activity is re-recorded at most once, however many
                    // times OnComplete fired for it.
                    var seen = new HashSet<int>();
                    foreach (var (activity, _) in completedActivityRetry)
                    {
                        if (!seen.Add(activity.IDWorkflowActivity))
                            continue;

                        // The retry uses the persisted instance and skips any activity that is
                        // absent from the loaded list or has no CompletedDate there.
                        var persisted = dbWorkflowActivity.FirstOrDefault(a =>
                            Object.Equals(a.IDWorkflowActivity, activity.IDWorkflowActivity));
                        if (persisted == null || persisted.CompletedDate == null)
                            continue;

                        // The final false is passed for every retried completion.
                        helperHelper.RecordCompletion(Workflow, activity, persisted, false);
                    }
                }
            }
            else
            {
                // Terminal workflows are not changed; the result tells clients the edit
                // was rejected and cancelled.
                result.cancelWork = true;
                return result;
            }
            #endregion

            // The result reaches this point only when the update branch ran.
            return result;

        }

        /// <summary>
        /// Update the activity Stage title from its plugin workflow template
        /// </summary>
        /// <param name="WorkflowActivity"></param>
        /// <returns></returns>
        protected virtual async Task SetActivityStage(IWorkflowActivity<TKey> WorkflowActivity)
        {
            // An activity without a plugin template keeps its current stage title.
            if (WorkflowActivity.PluginWorkflowTemplateID == null)
                return;

            // If the plugin template ID matches no template, FirstOrDefaultAsync yields null and
            // the stage title is cleared.
            WorkflowActivity.WorkflowActivityStageTitle = await db.WorkflowTemplate
                .Where(a => a.IDWorkflowTemplate == WorkflowActivity.PluginWorkflowTemplateID)
                .Select(a => a.StageTitle)
                .FirstOrDefaultAsync();
        }
        /// <summary>
        /// The method tries tracked entities first and then the database. The tracked path only
        /// changes values in memory, so the caller must save in that case.
        /// </summary>
        public virtual async Task CompleteActivity(int IDWorkflow, int IDWorkflowActivityTemplate, DateTime? setDate = null, int? IDWorkflowActivity = null)
        {
            // Both IDs are concatenated with "" so that they compare as strings, whatever type
            // WorkflowID has.
            var activityInstance = db.WorkflowActivity.Local.Where(a => ("" + a.WorkflowID) == ("" + IDWorkflow) && a.WorkflowActivityTemplateID == IDWorkflowActivityTemplate);
            // When an instance ID is given, only that one row is completed. Otherwise, every
            // instance of the template in the workflow is completed.
            if (IDWorkflowActivity != null)
            {
                activityInstance = activityInstance.Where(a => a.IDWorkflowActivity == IDWorkflowActivity);
            }
            if (activityInstance.Count() > 0)
            {
                foreach (var item in activityInstance)
                {
                    // The completion date is setDate, or now, but never earlier than StartedDate.
                    // For example, an activity starting tomorrow is completed at its start time,
                    // and a null StartedDate makes the comparison false.
                    item.CompletedDate = item.StartedDate > (setDate ?? DateTime.Now) ? item.StartedDate : (setDate ?? DateTime.Now);
                }
            }
            else
            {
                // No tracked instance matched, so the same filter runs against the database.
                var activity = db.WorkflowActivity.Where(a => ("" + a.WorkflowID) == ("" + IDWorkflow) && a.WorkflowActivityTemplateID == IDWorkflowActivityTemplate);
                if (IDWorkflowActivity != null)
                {
                    activity = activity.Where(a => a.IDWorkflowActivity == IDWorkflowActivity);
                }
                var activityResult = (await activity.ToListAsync());
                foreach (var item in activityResult)
                {
                    try
                    {
                        // The try block adds the activity, workflow and template IDs to any error
                        // raised while the date is set.
                        item.CompletedDate = item.StartedDate > (setDate ?? DateTime.Now) ? item.StartedDate : (setDate ?? DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException($"Error attempting to set completed date on activity ID: {item.WorkflowActivityTemplateID} workflow ID:{item.WorkflowID} IDWorkflowActivity: {item.IDWorkflowActivity}, template ID: {IDWorkflowActivityTemplate}", ex);
                    }
                }
                // Only this database path saves its own changes.
                await db.SaveChangesAsync();
            }
        }
        public virtual async Task WorkflowSave(WorkFlowViewModel<TKey> model)
        {
            var workflow = await db.DBWorkflow.Where(a => a.IDWorkflow == model.IDWorkflow).FirstOrDefaultAsync();
            if (workflow == null)
            {
                // A workflow deleted since the client loaded it yields this error instead of a
                // silent insert.
                throw new ApplicationException($"Workflow ID {model.IDWorkflow} is no longer available. Refresh the workflow and try again.");
            }

            if (workflow.RowVersion != null)
            {
                // Setting the original RowVersion to the client's value makes EF's concurrency
                // check compare against what the client loaded, so a stale edit raises
                // DbUpdateConcurrencyException.
                _ = db.Entry(workflow).Property(a => a.RowVersion).OriginalValue = model.RowVersion;
            }

            workflow.EstimatedDate = model.EstimatedDate;
            workflow.DisableEstimatedDate = model.DisableEstimatedDate;
            workflow.StatusTitle = model.StatusTitle;
            workflow.StatusNote = model.StatusNote;
            workflow.StatusDate = model.StatusDate;
            workflow.StatusTypeID = model.StatusTypeID;
            workflow.LastUpdateDate = model.LastUpdateDate;
            workflow.CompletedDate = model.CompletedDate;

            // A null status is treated as empty so that ToUpper cannot throw.
            workflow.WorkflowStatusSys ??= String.Empty;
            // The flag is true when the workflow was already cancelled before this save. In that
            // case, the activity helper and every statement inside the try block are skipped.
            var existingActivity = workflow.WorkflowStatusSys.ToUpper() == "CANCELLED";

            // The client renders/persists this value in its validation dictionary, so model
            // state preserves which stage failed validation or how an edit race occurred.
            ValidationStatusCode statusCode = ValidationStatusCode.Write;
            List<ValidationResult> problems = new List<ValidationResult>();
            // The workflow's own validation results are collected together with those of every
            // activity before anything is written.
            problems.AddRange(workflow.Validate(new ValidationContext(workflow)));

            // SingleAsync throws if the workflow's template no longer exists.
            var workflowTemplate = await db.WorkflowTemplate.SingleAsync(a => a.IDWorkflowTemplate == workflow.IDWorkflowTemplate);
            var grdWorkflowActivity = model.WorkflowGridBody;
            // Each grid row is matched by ID through Find. An unknown ID gets a fresh
            // DBWorkflowActivity, and that entity is not added to the context.
            var dbWorkflowActivity = grdWorkflowActivity
                .Select(vm => db.WorkflowActivity.Find(vm.IDWorkflowActivity) ?? new DBWorkflowActivity())
                .ToList();
            // Validate the complete unsaved client model before changing the workflow.
            for (int i = 0; i < dbWorkflowActivity.Count; i++)
            {
                DBWorkflowActivity? activity = dbWorkflowActivity[i];
                WorkflowActivityViewModel<TKey> vm = grdWorkflowActivity[i];
                // The grid values are copied onto the entities before validation, so tracked
                // activities hold the client's values in memory even when validation fails.
                vm.CopyPopertiesTo(activity);
                problems.AddRange(activity.Validate(new ValidationContext(activity)));
            }
            // Any problem puts every result on the model under the Write status code and returns
            // before the workflow is saved.
            if (problems.Any())
            {
                model.ValidationResults = new[] { new ValidationResults<int?>(statusCode, problems.ToArray()) };
                return;
            }

            // StatusTypeID 1 maps to "In Progress", 2 to "Paused" and 4 to "On Hold", while 3
            // stamps CancelledDate with now. Any CancelledDate then forces "Cancelled", so a type
            // of 2 with an earlier cancel date still ends up as Cancelled.
            workflow.WorkflowStatusSys = (workflow.StatusTypeID == 1) ? "In Progress" : workflow.WorkflowStatusSys;
            workflow.WorkflowStatusSys = (workflow.StatusTypeID == 2) ? "Paused" : workflow.WorkflowStatusSys;
            workflow.WorkflowStatusSys = (workflow.StatusTypeID == 4) ? "On Hold" : workflow.WorkflowStatusSys;
            workflow.CancelledDate = (workflow.StatusTypeID == 3) ? DateTime.Now : workflow.CancelledDate;
            workflow.WorkflowStatusSys = (workflow.CancelledDate != null) ? "Cancelled" : workflow.WorkflowStatusSys;

            if (existingActivity == false)
            {
                // The helper gets a repository over empty lists and no base date, and here it only
                // sets windows on the grid entities.
                var activityRepository = new WorkflowActivityRepository<TKey>(db, new List<IWorkflowActivity<TKey>>(), new List<IWorkflowTemplateActivity>(), null);
                var helperHelper = new WorkflowActionHelper<TKey>(serviceProvider, activityRepository);
                // The handler files the same error reminder as in SaveActivities for new-flow
                // completions, but it keeps no retry list.
                helperHelper.OnComplete += (obj, a, dbActivity, isNewFlowActivity) =>
                {
                    if (!isNewFlowActivity)
                    {
                        return;
                    }

                    var errorReminder = new ReminderActivity<TKey>
                    {
                        Title = "Error processing function for Workflow Activity IDWorkflowActivity: " + ((WorkflowActivityViewModel<TKey>)a).IDWorkflowActivity + ": Workflow Activity Template: " + ((WorkflowActivityViewModel<TKey>)a).ActivityTitle + ", exception: " + helperHelper.LastException,
                        Description = "Something outside the workflow failed after this activity completed. Review the support link for the exception details.",
                        WorkflowActivityID = ((WorkflowActivityViewModel<TKey>)a).IDWorkflowActivity,
                        AddDate = DateTime.Now,
                        AddUser = "System",
                        IsReminder = false,
                        RecordID = workflow.IDWorkflow.ToString(),
                        TableName = "WorkflowActivity",
                        RuleKey = nameof(helperHelper.OnComplete),
                        RepeatingReminder = false,
                        SupportLink = (helperHelper.LastExceptionUrl ?? String.Empty) + ((WorkflowActivityViewModel<TKey>)a).IDWorkflowActivity + "&ns=SourceRecordID"
                    };
                    // The reminder is started and not awaited.
                    Task.Factory.StartNew(async () =>
                    {
                        await WorkflowReminder.CreateReminder(workflow.IDWorkflow.ToString(), errorReminder);
                    });
                };
                
                await helperHelper.RunDatabaseComponentsAsync(transactional: true, databaseOnly: false);

                // Windows are set on the entities built from the grid, against the template's
                // Activities collection.
                helperHelper.SetWindowsForAllActivities(dbWorkflowActivity.Cast<IWorkflowActivity<TKey>>().ToArray(), workflowTemplate.Activities);
            }
            // Update marks the whole workflow row as modified, not only the properties copied
            // above.
            db.Update(workflow);
            // The retry counter allows three retries after the first attempt, so the save runs at
            // most four times.
            int retryCount = 0;
            // RetryRowVersion is read before the save so the check at the end can tell whether the
            // save changed it.
            string retryKey = workflow.GetPropertyValue("RetryRowVersion")?.ToString() ?? "";
        retry:
            try
            {
                if (existingActivity == false)
                {
                    // Completed activities are captured before the save. A null CompletedDate
                    // fails the comparison, so those activities are left out.
                    var completeActivities = dbWorkflowActivity.Where(a => a.CompletedDate > DateTime.MinValue).ToList();
                    using (var trans = new TransactionScope())
                    {
                        // This SaveChangesAsync overload takes a "DailyKey" array and the model's
                        // ID.
                        await db.SaveChangesAsync(new string[] { "DailyKey" }, model.ID);
                        trans.Commit();
                    }
                    // If the parent workflow is left pending or excluded from live views, OnComplete
                    // gets skipped.Loop the completed activities here to make sure that the parent workflow is not skipped.
                    foreach (var completedActivitiy in completeActivities)
                    {
                        // If the Activity Template has an Activity or Workflow, run the OnComplete function
                        RunAction(workflow, completedActivitiy.WorkflowActivityTemplate);
                    }
                }
            }
            catch (DbUpdateConcurrencyException dbUpdateConcurrencyException)
            {
                // After three failed retries, the concurrency exception reaches the caller.
                if (retryCount == 3)
                    throw;

                object currentRowVersion;
                // The fresh row version comes from the record named by ParameterIDTable, looked up
                // through EFObjectType and AtPK. Without that value, it comes from the activity in
                // model.Entity, read without tracking.
                if (workflow.ParameterIDTable.HasValue)
                {
                    currentRowVersion = new AtPK<TKey>(
                        await db.EFObjectType.Where(a => a.IDObjectType == workflow.ParameterIDTable).Select(a => a.Code).FirstAsync(),
                        model.ID).GetPropertyValue_MayThrow("RowVersion");
                }
                else
                {
                    // The cast throws if model.Entity is not an IWorkflowActivity.
                    var entityActivityID = ((IWorkflowActivity<TKey>)model.Entity).IDWorkflowActivity;
                    currentRowVersion = await db.WorkflowActivity.AsNoTracking()
                        .Where(a => a.IDWorkflowActivity == entityActivityID)
                        .Select(a => (object)a.RowVersion)
                        .FirstOrDefaultAsync();
                }
                // If no current row version can be found, the original exception is rethrown.
                if (currentRowVersion == null)
                {
                    throw;
                }

                // For every conflicting entry still attached, each concurrency token's original
                // value is set to the fresh version, so the next attempt's update matches the row
                // as it is now.
                foreach (var entry in dbUpdateConcurrencyException.Entries)
                {
                    if (entry.State == EntityState.Detached)
                        continue;

                    var proposedValues = entry.CurrentValues;

                    foreach (var property in proposedValues.Properties)
                    {
                        if (property.IsConcurrencyToken)
                        {
                            entry.Property(property.Name).OriginalValue = currentRowVersion;
                        }
                    }
                }
                retryCount += 1;
                // Jumping back re-runs the whole try block, which captures the completed
                // activities and runs their actions again.
                goto retry;
            }
            catch (ArgumentException ae)
            {
                // An ArgumentException is returned to the client as a validation result containing
                // the full exception text.
                model.ValidationResults = new[] { new ValidationResults<int?>(statusCode, ae.ToString()) };
                return;
            }

            // If the save changed RetryRowVersion to a non-null value, the whole save runs again
            // with the same model.
            if (retryKey != workflow.GetPropertyValue("RetryRowVersion")?.ToString() && workflow.GetPropertyValue("RetryRowVersion") != null)
            {
                await WorkflowSave(model);
            }
        }
    }
}
