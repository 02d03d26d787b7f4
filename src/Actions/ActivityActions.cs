/*
 * Settings passed to action constructors. The base class carries the options JSON, and the keyed
 * subclass adds the workflow, activity and template rows that an activity action runs for.
 */
using System.Text.Json;
using Talrenia.Common.Models;

namespace Talrenia.Workflow.Actions;

public class ActionBaseSettings
{
    public ActionBaseSettings(string OptionsJson)
    {
        this.OptionsJson = OptionsJson;
    }

    public string OptionsJson { get; set; }
}

public class ActivityActionBaseSettings<TKey> : ActionBaseSettings where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Starts with no options JSON. The JSON and the row properties are set after construction.
    /// </summary>
    public ActivityActionBaseSettings() : base(null)
    {
    }

    public IWorkflowTemplate workflowTemplate { get; set; }
    public IWorkflow<TKey> workflow { get; set; }
    public IWorkflowActivity<TKey> workflowActivity { get; set; }
    public IWorkflowTemplateActivity workflowTemplateActivity { get; set; }
    public IWorkflowTemplateActivityAction workflowTemplateActivityAction { get; set; }
}
