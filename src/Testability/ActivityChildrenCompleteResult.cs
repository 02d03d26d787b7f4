/*
 * Holds two small results: whether an activity's children are all complete, with an optional date,
 * and a template activity paired with its activity template.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Models;
using Talrenia.Workflow.Abstractions;

namespace Talrenia.Workflow.Testability;

public class ActivityChildrenCompleteResult
{
    public bool ChildrenComplete { get; set; }
    public DateTime? Date { get; set; }
}

public class WorkflowTemplateActivityData
{
    public required IWorkflowTemplateActivity TemplateActivity { get; init; }
    public required IWorkflowActivityTemplate ActivityTemplate { get; init; }
}
