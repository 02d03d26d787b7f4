using Microsoft.Extensions.Logging;
using Talrenia.Common.Contracts;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;
using Talrenia.Common.Workflow;
using Talrenia.Workflow.Contexts;
using Talrenia.Workflow.Entities;
using Talrenia.Workflow.Exceptions;
using Talrenia.Workflow.Extensions;
using Talrenia.Workflow.Services;

namespace Talrenia.Workflow.Actions.Generic;

/// <summary>
/// Serialized by System.Text.Json as the options JSON of an action.
/// </summary>
public class CompleteActivityOptions
{
    public string ActivityTitle { get; set; }
}
