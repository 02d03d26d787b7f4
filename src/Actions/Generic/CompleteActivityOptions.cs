using Microsoft.Extensions.Logging;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;
using Talrenia.Workflow.Extensions;
using Talrenia.Workflow.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Workflow.Data;

namespace Talrenia.Workflow.Actions.Generic;

/// <summary>
/// Serialized by System.Text.Json as the options JSON of an action.
/// </summary>
public class CompleteActivityOptions
{
    public string ActivityTitle { get; set; }
}

/// <summary>
/// Completes the activity of the running workflow whose template has the title in the options, as
/// WorkflowHelper.CompleteActivity does for a title: the first template with that title is taken,
/// and the completed date is never earlier than the started date.
/// </summary>
[ActivityAction(DisplayName = "Complete activity")]
public class CompleteActivityAction<TKey> : ActivityActionBase<TKey, CompleteActivityOptions>
    where TKey : struct, IEquatable<TKey>
{
    public CompleteActivityAction(IServiceProvider serviceProvider, ActivityActionBaseSettings<TKey> settings) : base(serviceProvider, settings)
    {
    }

    public override async Task Run(CancellationToken cancellationToken)
    {
        var db = serviceProvider.GetRequiredService<IWorkflowDbContext<TKey>>();
        var templateId = await db.WorkflowActivityTemplate.Where(a => a.Title == Options.ActivityTitle).Select(a => (int?)a.IDWorkflowActivityTemplate).FirstOrDefaultAsync(cancellationToken);
        if (templateId == null)
        {
            serviceProvider.GetService<ILogger<CompleteActivityAction<TKey>>>()?.LogWarning("No activity template titled {ActivityTitle}", Options.ActivityTitle);
            return;
        }
        var workflowId = Settings.workflow.IDWorkflow;
        var activities = await db.WorkflowActivity.Where(a => a.WorkflowID == workflowId && a.WorkflowActivityTemplateID == templateId).ToListAsync(cancellationToken);
        foreach (var item in activities)
        {
            item.CompletedDate = item.StartedDate > DateTime.Now ? item.StartedDate : DateTime.Now;
        }
        await db.SaveChangesAsync(cancellationToken);
    }
}
