/*
 * Creates active templates for tests. Each gets a unique code from a GUID, one activity template
 * per title, and one top-level step per title, numbered 1, 2, 3 in the order the titles are given.
 * The string-only overload makes ordinary templates, and the bool overload can mark a template as
 * a plug-in scenario.
 */
using Talrenia.Workflow.Data;

namespace Talrenia.Workflow.Tests;

/// <summary>Template rows the tests start workflows from.</summary>
public static class Seed
{
    /// <summary>A template with one top-level step per title, in that order; returns its ID.</summary>
    public static Task<int> TemplateAsync(IWorkflowDbContext<int> db, params string[] titles) => TemplateAsync(db, false, titles);

    public static async Task<int> TemplateAsync(IWorkflowDbContext<int> db, bool pluginScenario, params string[] titles)
    {
        var template = db.WorkflowTemplate.New();
        template.PluginScenario = pluginScenario;
        template.Code = "T" + Guid.NewGuid().ToString("N")[..10];
        template.Active = true;
        db.WorkflowTemplate.Add(template);
        // The template is saved first so its ID can be set on every step.
        await db.SaveChangesAsync();
        for (int i = 0; i < titles.Length; i++)
        {
            var activityTemplate = db.WorkflowActivityTemplate.New();
            activityTemplate.Title = titles[i];
            db.WorkflowActivityTemplate.Add(activityTemplate);
            // Each activity template is saved inside the loop so that its ID exists before its
            // step is built.
            await db.SaveChangesAsync();
            var step = db.WorkflowTemplateActivity.New();
            step.WorkflowTemplateID = template.IDWorkflowTemplate;
            step.WorkflowActivityTemplateID = activityTemplate.IDWorkflowActivityTemplate;
            step.Sequence = i + 1;
            db.WorkflowTemplateActivity.Add(step);
        }
        // Writes the steps added in the loop.
        await db.SaveChangesAsync();
        return template.IDWorkflowTemplate;
    }
}
