using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talrenia.Workflow.Abstractions;
using Talrenia.Workflow.Dtos;
using Talrenia.Workflow.Dtos.Requests;
using Talrenia.Workflow.Dtos.Responses;
using Talrenia.Workflow.ViewModels;

namespace Talrenia.Workflow.Controllers;

/// <summary>
/// Base API controller providing workflow management endpoints.
/// Consumers can inherit this class and override virtual methods to customize behavior.
/// Generic over TKey to support distinct users (int), ADUsers/PaygUsers (Guid), or any custom key type.
/// </summary>
[ApiController]
[Route("api/v1/workflow")]
public abstract class WorkflowApiControllerBase<TKey> : ControllerBase
    where TKey : struct, IEquatable<TKey>
{
    #region Dependencies

    /// <summary>
    /// The workflow helper for database operations.
    /// </summary>
    protected readonly IWorkflowHelper<TKey> WorkflowHelper;

    /// <summary>
    /// The contact resolver for resolving contact names and emails.
    /// Consumers should implement IContactResolver&lt;TKey&gt; and register it in DI.
    /// </summary>
    protected readonly IContactResolver<TKey> ContactResolver;

    /// <summary>
    /// The business hours calculator for date calculations.
    /// </summary>
    protected readonly IBusinessHoursCalculator BusinessHoursCalculator;

    /// <summary>
    /// The event handler for workflow lifecycle events (e.g., real-time notifications).
    /// </summary>
    protected readonly IWorkflowEventHandler<TKey> EventHandler;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkflowApiControllerBase{TKey}"/> class.
    /// ContactResolver, BusinessHoursCalculator, and EventHandler are resolved from DI.
    /// </summary>
    protected WorkflowApiControllerBase(
        IWorkflowHelper<TKey> workflowHelper,
        IContactResolver<TKey> contactResolver,
        IBusinessHoursCalculator businessHoursCalculator,
        IWorkflowEventHandler<TKey> eventHandler)
    {
        WorkflowHelper = workflowHelper ?? throw new ArgumentNullException(
            nameof(workflowHelper), "IWorkflowHelper<TKey> is required. Ensure it is registered in the DI container.");
        
        ContactResolver = contactResolver ?? throw new ArgumentNullException(
            nameof(contactResolver), "IContactResolver<TKey> is required. Register your implementation or use AddWorkflowApi<TKey>() for defaults.");

        BusinessHoursCalculator = businessHoursCalculator ?? throw new ArgumentNullException(
            nameof(businessHoursCalculator), "IBusinessHoursCalculator is required. Register your implementation or use AddWorkflowApi<TKey>() for defaults.");
        
        EventHandler = eventHandler ?? throw new ArgumentNullException(
            nameof(eventHandler), "IWorkflowEventHandler<TKey> is required. Register your implementation or use AddWorkflowApi<TKey>() for defaults.");
    }

    #endregion

    #region Workflow Lifecycle Endpoints

    /// <summary>
    /// Gets the workflow for a specific entity record.
    /// </summary>
    /// <param name="tableName">The entity table name.</param>
    /// <param name="recordId">The record's primary key.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The workflow if found; otherwise, NotFound.</returns>
    [HttpGet("{tableName}/{recordId}")]
    public virtual async Task<IActionResult> GetWorkflow(
        string tableName,
        TKey recordId,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByRecordAsync(tableName, recordId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"No workflow found for table '{tableName}' and record '{recordId}'.",
                StatusCodes.Status404NotFound));
        }

        return Ok(new WorkflowDto<TKey>(workflow));
    }

    /// <summary>
    /// Pauses a workflow, freezing all activity due dates.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The paused date.</returns>
    [HttpPost("{workflowId:int}/pause")]
    public virtual async Task<IActionResult> PauseWorkflow(
        int workflowId,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        if (workflow.Paused)
        {
            return Conflict(CreateProblemDetails(
                "Workflow Already Paused",
                $"Workflow {workflowId} is already paused.",
                StatusCodes.Status409Conflict));
        }

        var pausedDate = DateTime.Now;
        await UpdateWorkflowStatusAsync(workflowId, "Paused", pausedDate, cancellationToken);
        
        await EventHandler.OnWorkflowPausedAsync(workflowId, cancellationToken);

        return Ok(new PauseWorkflowResponse
        {
            WorkflowId = workflowId,
            PausedDate = pausedDate
        });
    }

    /// <summary>
    /// Resumes a paused workflow, recalculating estimated dates based on elapsed pause duration.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The resumed date and updated due dates.</returns>
    [HttpPost("{workflowId:int}/resume")]
    public virtual async Task<IActionResult> ResumeWorkflow(
        int workflowId,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        if (!workflow.Paused)
        {
            return Conflict(CreateProblemDetails(
                "Workflow Not Paused",
                $"Workflow {workflowId} is not paused.",
                StatusCodes.Status409Conflict));
        }

        var resumedDate = DateTime.Now;
        await UpdateWorkflowStatusAsync(workflowId, "Active", null, cancellationToken);
        workflow.Paused = false;

        // Recalculate estimated dates based on the pause duration
        var newDueDates = await RecalculateDueDatesOnResumeAsync(workflow, resumedDate, cancellationToken);
        
        // Fire events - resumed first, then dates recalculated
        await EventHandler.OnWorkflowResumedAsync(workflowId, cancellationToken);
        if (newDueDates.Count > 0)
        {
            await EventHandler.OnDatesRecalculatedAsync(workflowId, newDueDates.Keys.ToList(), cancellationToken);
        }

        return Ok(new ResumeWorkflowResponse
        {
            WorkflowId = workflowId,
            ResumedDate = resumedDate,
            NewDueDates = newDueDates
        });
    }

    /// <summary>
    /// Cancels a workflow. Skipped activities remain unchanged.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>No content on success.</returns>
    [HttpPost("{workflowId:int}/cancel")]
    public virtual async Task<IActionResult> CancelWorkflow(
        int workflowId,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        if (workflow.WorkflowStatusSys == "Cancelled")
        {
            return Conflict(CreateProblemDetails(
                "Workflow Already Cancelled",
                $"Workflow {workflowId} is already cancelled.",
                StatusCodes.Status409Conflict));
        }

        await UpdateWorkflowStatusAsync(workflowId, "Cancelled", null, cancellationToken);
        
        await EventHandler.OnWorkflowCancelledAsync(workflowId, cancellationToken);

        return NoContent();
    }

    /// <summary>
    /// Replaces a workflow with a new template. Deletes all activities from current workflow.
    /// Returns a full activity tree for the new workflow in one response.
    /// </summary>
    /// <param name="workflowId">The workflow ID to replace.</param>
    /// <param name="request">The replacement request with new template ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The new workflow ID and full activity tree.</returns>
    [HttpPost("{workflowId:int}/replace")]
    public virtual async Task<IActionResult> ReplaceWorkflow(
        int workflowId,
        [FromBody] ReplaceWorkflowRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        // Execute replacement logic (deletes old activities, creates new ones)
        await WorkflowHelper.ReplaceWorkFlow(
            workflow.TableName,
            workflow.RecordID,
            request.TemplateId,
            GetCurrentUser(),
            null);

        // Get the new workflow by querying the same record
        var newWorkflow = await GetWorkflowByRecordAsync(
            workflow.TableName, 
            workflow.RecordID, 
            cancellationToken);

        // Load activities for the new workflow
        var activities = await WorkflowHelper.LoadWorkflowActivities(
            newWorkflow.IDWorkflow, 
            false, 
            cancellationToken);

        // Build activity tree
        var activityTree = BuildActivityTree(activities, newWorkflow.Paused, newWorkflow.WorkflowStatusSys == "Cancelled");

        // Fire WorkflowCreated event
        await EventHandler.OnWorkflowCreatedAsync(newWorkflow.IDWorkflow, cancellationToken);

        return Ok(new ReplaceWorkflowResponse<TKey>
        {
            NewWorkflowId = newWorkflow.IDWorkflow,
            Activities = activityTree
        });
    }

    #endregion

    #region Activity Endpoints

    /// <summary>
    /// Gets all activities for a workflow as a tree structure.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Root-level activities with nested children.</returns>
    [HttpGet("{workflowId:int}/activities")]
    public virtual async Task<IActionResult> GetActivities(
        int workflowId,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        var isPaused = workflow.Paused;
        var activities = await WorkflowHelper.LoadWorkflowActivities(workflowId, isPaused, cancellationToken);
        var isWorkflowCancelled = workflow.WorkflowStatusSys == "Cancelled";
        var tree = BuildActivityTree(activities, workflow.Paused, isWorkflowCancelled);

        return Ok(tree);
    }

    /// <summary>
    /// Saves updated deadlines and contacts for workflow activities.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="request">The activity updates.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Count of updated activities.</returns>
    [HttpPut("{workflowId:int}/activities")]
    public virtual async Task<IActionResult> SaveActivities(
        int workflowId,
        [FromBody] SaveActivitiesRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        // Load existing activities
        var activities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var updatedCount = 0;

        // Apply updates
        foreach (var update in request.Activities)
        {
            var activity = activities.FirstOrDefault(a => a.IDWorkflowActivity == update.ActivityId);
            if (activity != null)
            {
                if (update.EstimatedDate.HasValue)
                {
                    activity.EstimatedDate = update.EstimatedDate;
                }
                if (update.ContactId.HasValue)
                {
                    activity.ContactID = update.ContactId;
                }
                if (update.StatusNote != null)
                {
                    activity.StatusNote = update.StatusNote;
                }
                updatedCount++;
            }
        }

        // Save changes using WorkflowHelper
        var result = await WorkflowHelper.SaveActivities(workflow, activities);

        // SaveActivities returns the started and completed activities, so we use that directly
        var updatedActivities = result.StartedActivities
            .Concat(result.CompletedActivities)
            .Select(a => new WorkflowActivityDto<TKey>(a))
            .ToList();

        return Ok(new SaveActivitiesResponse<TKey>
        {
            UpdatedCount = updatedCount,
            UpdatedActivities = updatedActivities
        });
    }

    /// <summary>
    /// Marks an activity as complete.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="activityId">The activity ID.</param>
    /// <param name="request">Optional completion details.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The completed activity and next activity (if any).</returns>
    [HttpPost("{workflowId:int}/activities/{activityId:int}/complete")]
    public virtual async Task<IActionResult> CompleteActivity(
        int workflowId,
        int activityId,
        [FromBody] CompleteActivityRequest? request,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        if (workflow.Paused)
        {
            return Conflict(CreateProblemDetails(
                "Workflow Paused",
                $"Cannot complete activity while workflow {workflowId} is paused.",
                StatusCodes.Status409Conflict));
        }

        if (workflow.WorkflowStatusSys == "Cancelled")
        {
            return Conflict(CreateProblemDetails(
                "Workflow Cancelled",
                $"Cannot complete activity on cancelled workflow {workflowId}.",
                StatusCodes.Status409Conflict));
        }

        var activities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var activity = activities.FirstOrDefault(a => a.IDWorkflowActivity == activityId);

        if (activity == null)
        {
            return NotFound(CreateProblemDetails(
                "Activity Not Found",
                $"Activity with ID {activityId} does not exist in workflow {workflowId}.",
                StatusCodes.Status404NotFound));
        }

        if (activity.CompletedDate.HasValue)
        {
            return Conflict(CreateProblemDetails(
                "Activity Already Complete",
                $"Activity {activityId} is already completed.",
                StatusCodes.Status409Conflict));
        }

        var completedDate = request?.SetDate ?? DateTime.Now;
        
        // Use the activity's template ID for completion logic
        await WorkflowHelper.CompleteActivity(
            workflowId, 
            activity.WorkflowActivityTemplateID, 
            activityId,
            completedDate);

        // Get updated activities to find next one
        var updatedActivities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var isWorkflowComplete = await WorkflowHelper.IsWorkflowComplete(updatedActivities.Cast<IWorkflowActivity<TKey>>().ToList());
        
        // Find next incomplete activity
        var nextActivity = updatedActivities
            .Where(a => !a.CompletedDate.HasValue)
            .OrderBy(a => a.TotalSequence)
            .FirstOrDefault();

        // Fire activity completed event
        var activityDto = new WorkflowActivityDto<TKey>(updatedActivities.FirstOrDefault(a => a.IDWorkflowActivity == activityId) ?? activity);
        await EventHandler.OnActivityCompletedAsync(activityDto, cancellationToken);

        // Fire workflow completed event if applicable
        if (isWorkflowComplete)
        {
            await EventHandler.OnWorkflowCompletedAsync(workflowId, cancellationToken);
        }

        return Ok(new CompleteActivityResponse<TKey>
        {
            ActivityId = activityId,
            CompletedDate = completedDate,
            NextActivity = nextActivity != null ? new WorkflowActivityDto<TKey>(nextActivity) : null,
            IsWorkflowComplete = isWorkflowComplete
        });
    }

    /// <summary>
    /// Updates the assigned contact for an activity.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="activityId">The activity ID.</param>
    /// <param name="request">The contact update request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>No content on success.</returns>
    [HttpPatch("{workflowId:int}/activities/{activityId:int}/contact")]
    public virtual async Task<IActionResult> UpdateContact(
        int workflowId,
        int activityId,
        [FromBody] UpdateContactRequest request,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        var activities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var activity = activities.FirstOrDefault(a => a.IDWorkflowActivity == activityId);

        if (activity == null)
        {
            return NotFound(CreateProblemDetails(
                "Activity Not Found",
                $"Activity with ID {activityId} does not exist in workflow {workflowId}.",
                StatusCodes.Status404NotFound));
        }

        // Update contact
        activity.ContactID = request.ContactId;

        // Save changes
        await WorkflowHelper.SaveActivities(workflow, activities);

        return NoContent();
    }

    /// <summary>
    /// Snoozes (temporarily skips) an activity until a specified date.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="activityId">The activity ID.</param>
    /// <param name="request">The snooze request with days and reason.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The snoozed activity information.</returns>
    [HttpPost("{workflowId:int}/activities/{activityId:int}/snooze")]
    public virtual async Task<IActionResult> SnoozeActivity(
        int workflowId,
        int activityId,
        [FromBody] SnoozeActivityRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        var activities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var activity = activities.FirstOrDefault(a => a.IDWorkflowActivity == activityId);

        if (activity == null)
        {
            return NotFound(CreateProblemDetails(
                "Activity Not Found",
                $"Activity with ID {activityId} does not exist in workflow {workflowId}.",
                StatusCodes.Status404NotFound));
        }

        // Calculate snooze until date
        var snoozeUntil = DateTime.Now.AddDays(request.Days);
        
        // Update activity; SkippedDate holds the snooze end date
        activity.SkippedDate = snoozeUntil;
        activity.InternalStatusNote = request.Reason;

        // Save changes
        await WorkflowHelper.SaveActivities(workflow, activities);

        var dto = new WorkflowActivityDto<TKey>(activity)
        {
            SnoozedUntil = activity.SkippedDate,
            SnoozeReason = request.Reason
        };

        return Ok(dto);
    }

    #endregion

    #region Plugin Scenario Endpoints

    /// <summary>
    /// Gets available plugin scenarios for a workflow at a specific activity.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="activityId">The activity ID to insert at.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of available plugin templates.</returns>
    [HttpGet("{workflowId:int}/activities/{activityId:int}/scenarios")]
    public virtual async Task<IActionResult> GetPluginScenarios(
        int workflowId,
        int activityId,
        CancellationToken cancellationToken = default)
    {
        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        var activities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var activity = activities.FirstOrDefault(a => a.IDWorkflowActivity == activityId);

        if (activity == null)
        {
            return NotFound(CreateProblemDetails(
                "Activity Not Found",
                $"Activity with ID {activityId} does not exist in workflow {workflowId}.",
                StatusCodes.Status404NotFound));
        }

        var scenarios = await GetAvailablePluginScenariosAsync(workflowId, activityId, cancellationToken);
        return Ok(scenarios);
    }

    /// <summary>
    /// Inserts a plugin scenario into an existing workflow.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="activityId">The activity ID to insert at.</param>
    /// <param name="request">The plugin insertion request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The list of inserted activities.</returns>
    [HttpPost("{workflowId:int}/activities/{activityId:int}/scenarios")]
    public virtual async Task<IActionResult> InsertScenario(
        int workflowId,
        int activityId,
        [FromBody] InsertScenarioRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var workflow = await GetWorkflowByIdAsync(workflowId, cancellationToken);
        
        if (workflow == null)
        {
            return NotFound(CreateProblemDetails(
                "Workflow Not Found",
                $"Workflow with ID {workflowId} does not exist.",
                StatusCodes.Status404NotFound));
        }

        var activities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var activity = activities.FirstOrDefault(a => a.IDWorkflowActivity == activityId);

        if (activity == null)
        {
            return NotFound(CreateProblemDetails(
                "Activity Not Found",
                $"Activity with ID {activityId} does not exist in workflow {workflowId}.",
                StatusCodes.Status404NotFound));
        }

        var scenarios = await GetAvailablePluginScenariosAsync(workflowId, activityId, cancellationToken);
        var scenario = scenarios.FirstOrDefault(s => s.TemplateId == request.TemplateId);

        if (scenario == null)
        {
            return BadRequest(CreateProblemDetails(
                "Invalid Template",
                $"Template {request.TemplateId} is not a valid plugin scenario for this activity.",
                StatusCodes.Status400BadRequest));
        }

        // Insert plugin scenario using WorkflowHelper.PlugInSubWorkflowAsync
        await WorkflowHelper.PlugInSubWorkflowAsync(activityId, scenario.Code);

        // Get updated workflow to return inserted activities
        var updatedActivities = await WorkflowHelper.LoadWorkflowActivities(workflowId, false, cancellationToken);
        var insertedActivities = updatedActivities
            .Where(a => !activities.Any(existing => existing.IDWorkflowActivity == a.IDWorkflowActivity))
            .Select(a => new WorkflowActivityDto<TKey>(a))
            .ToList();

        // Fire plugin inserted event
        await EventHandler.OnPluginInsertedAsync(workflowId, request.TemplateId, cancellationToken);

        return Ok(new InsertScenarioResponse<TKey>
        {
            InsertedActivities = insertedActivities,
            InsertedCount = insertedActivities.Count
        });
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Updates the workflow status.
    /// </summary>
    protected virtual Task UpdateWorkflowStatusAsync(
        int workflowId, 
        string status, 
        DateTime? pausedDate, 
        CancellationToken cancellationToken)
    {
        return WorkflowHelper.UpdateScenarioStatus(workflowId, status);
    }

    /// <summary>
    /// Recalculates estimated dates for activities when workflow is resumed.
    /// </summary>
    /// <returns>Dictionary of activity ID and new due date.</returns>
    protected virtual async Task<Dictionary<int, DateTime>> RecalculateDueDatesOnResumeAsync(
        WorkFlowViewModel<TKey> workflow,
        DateTime resumedDate,
        CancellationToken cancellationToken)
    {
        var newDueDates = new Dictionary<int, DateTime>();
        
        if (!workflow.PausedDate.HasValue)
        {
            return newDueDates;
        }

        var pauseDuration = resumedDate - workflow.PausedDate.Value;
        
        // Load activities with estimated dates
        var activities = await WorkflowHelper.LoadWorkflowActivities(workflow.IDWorkflow, true, cancellationToken);
        
        foreach (var activity in activities.Where(a => !a.CompletedDate.HasValue && a.EstimatedDate.HasValue))
        {
            var newEstimatedDate = await BusinessHoursCalculator.CalculateEstimatedDateAsync(
                activity.EstimatedDate.Value.Add(pauseDuration),
                0,
                cancellationToken);
            
            activity.EstimatedDate = newEstimatedDate;
            newDueDates[activity.IDWorkflowActivity] = newEstimatedDate;
        }
        
        // Save updated dates
        await WorkflowHelper.SaveActivities(workflow, activities);
        
        return newDueDates;
    }

    /// <summary>
    /// Gets available plugin scenarios for a workflow at a specific activity position.
    /// Returns an empty list by default; override to supply compatible templates.
    /// </summary>
    protected virtual Task<List<WorkflowTemplateDto>> GetAvailablePluginScenariosAsync(
        int workflowId,
        int activityId,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(new List<WorkflowTemplateDto>());
    }

    /// <summary>
    /// Builds a hierarchical tree from flat activity list.
    /// </summary>
    protected virtual List<ActivityTreeNodeDto<TKey>> BuildActivityTree(
        List<WorkflowActivityViewModel<TKey>> activities,
        bool isWorkflowPaused = false,
        bool isWorkflowCancelled = false)
    {
        var nodes = activities
            .Select(a => new ActivityTreeNodeDto<TKey>(a) 
            { 
                IsWorkflowPaused = isWorkflowPaused,
                IsWorkflowCancelled = isWorkflowCancelled
            })
            .ToList();

        // Set BlocksActivityIds from the loaded activity mappings
        foreach (var node in nodes)
        {
            var activity = activities.First(a => a.IDWorkflowActivity == node.ActivityId);
            node.BlocksActivityIds = activity.Blocks?.ToList() ?? new List<int>();
        }

        // Calculate BlockedByActivityIds (inverse of what each activity blocks)
        foreach (var node in nodes)
        {
            node.BlockedByActivityIds = nodes
                .Where(n => n.BlocksActivityIds.Contains(node.ActivityId))
                .Select(n => n.ActivityId)
                .ToList();
        }

        var nodeDict = nodes.ToDictionary(n => n.ActivityId);
        var roots = new List<ActivityTreeNodeDto<TKey>>();

        foreach (var node in nodes)
        {
            if (node.ParentActivityId.HasValue && nodeDict.TryGetValue(node.ParentActivityId.Value, out var parent))
            {
                parent.Children.Add(node);
                node.Level = parent.Level + 1;
            }
            else
            {
                roots.Add(node);
                node.Level = 0;
            }
        }

        return roots;
    }

    /// <summary>
    /// Gets the current user identifier for audit logging.
    /// </summary>
    protected virtual string GetCurrentUser()
    {
        return User?.Identity?.Name ?? "System";
    }

    /// <summary>
    /// Creates a ProblemDetails object for RFC 9457 compliance.
    /// </summary>
    protected virtual ProblemDetails CreateProblemDetails(
        string title,
        string detail,
        int status)
    {
        return new ProblemDetails
        {
            Title = title,
            Detail = detail,
            Status = status,
            Instance = HttpContext?.Request?.Path
        };
    }

    #endregion

    #region Abstract Methods for Consumer Implementation

    /// <summary>
    /// Gets a workflow by entity record.
    /// Consumers must implement this method to retrieve workflows from their data source.
    /// The returned WorkFlowViewModel must implement IWorkFlow&lt;TKey&gt; properly.
    /// </summary>
    /// <param name="tableName">The entity table name.</param>
    /// <param name="recordId">The record's primary key.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The workflow view model or null.</returns>
    protected abstract Task<WorkFlowViewModel<TKey>?> GetWorkflowByRecordAsync(
        string tableName,
        TKey recordId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets a workflow by its ID.
    /// Consumers must implement this method to retrieve workflows from their data source.
    /// The returned WorkFlowViewModel must implement IWorkFlow&lt;TKey&gt; properly.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The workflow view model or null.</returns>
    protected abstract Task<WorkFlowViewModel<TKey>?> GetWorkflowByIdAsync(
        int workflowId,
        CancellationToken cancellationToken);

    #endregion
}
