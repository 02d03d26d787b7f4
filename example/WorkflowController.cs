// The example host's workflow API: the library's base controller, with the two workflow lookups
// it leaves to the host answered from the library's own context.
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Helpers;
using Talrenia.Workflow;
using Talrenia.Workflow.Abstractions;
using Talrenia.Workflow.Controllers;
using Talrenia.Workflow.Data;
using Talrenia.Workflow.Dtos;
using Talrenia.Workflow.ViewModels;

public class WorkflowController : WorkflowApiControllerBase<int>
{
    private readonly IWorkflowDbContext<int> db;

    /// <summary>
    /// Only the context is kept here, for the host's own lookups; the other services go straight to
    /// the base controller.
    /// </summary>
    public WorkflowController(IWorkflowDbContext<int> db, IWorkflowHelper<int> workflowHelper, IContactResolver<int> contactResolver,
        IBusinessHoursCalculator businessHoursCalculator, IWorkflowEventHandler<int> eventHandler)
        : base(workflowHelper, contactResolver, businessHoursCalculator, eventHandler)
    {
        this.db = db;
    }

    /// <summary>
    /// A record can carry several workflows, and the one with the highest IDWorkflow wins. For
    /// example, workflows 4 and 9 on the same table and record yield 9, and a record with none
    /// yields null.
    /// </summary>
    protected override async Task<WorkFlowViewModel<int>?> GetWorkflowByRecordAsync(string tableName, int recordId, CancellationToken cancellationToken)
        => ToViewModel(await db.Workflow.Where(a => a.TableName == tableName && a.RecordID == recordId)
            .OrderByDescending(a => a.IDWorkflow).FirstOrDefaultAsync(cancellationToken));

    /// <summary>
    /// An unknown ID gives null rather than an exception, because FirstOrDefaultAsync returns null
    /// and ToViewModel passes it through.
    /// </summary>
    protected override async Task<WorkFlowViewModel<int>?> GetWorkflowByIdAsync(int workflowId, CancellationToken cancellationToken)
        => ToViewModel(await db.Workflow.Where(a => a.IDWorkflow == workflowId).FirstOrDefaultAsync(cancellationToken));

    /// <summary>
    /// Every active plug-in scenario template can be inserted below any activity.
    /// </summary>
    protected override Task<List<WorkflowTemplateDto>> GetAvailablePluginScenariosAsync(int workflowId, int activityId, CancellationToken cancellationToken)
        => db.WorkflowTemplate.Where(a => a.PluginScenario && a.Active)
            .Select(a => new WorkflowTemplateDto { TemplateId = a.IDWorkflowTemplate, Code = a.Code, Title = a.Description ?? a.Code, Description = a.Description, IsPlugin = true })
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Copies the loaded entity's members onto a new view model by reflection, passing the
    /// WorkflowActivity member name to ReflectionCopy. The tracked entity itself is never handed to
    /// the base class.
    /// </summary>
    private static WorkFlowViewModel<int>? ToViewModel(Talrenia.Workflow.Models.IWorkflow<int>? workflow)
    {
        if (workflow == null) return null;
        var model = new WorkFlowViewModel<int>();
        workflow.ReflectionCopy(model, nameof(WorkFlowViewModel<int>.WorkflowActivity));
        return model;
    }
}
