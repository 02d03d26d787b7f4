using Microsoft.Extensions.Logging;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;
using Talrenia.Workflow.Extensions;

namespace Talrenia.Workflow.Actions.Generic;

/// <summary>
/// Serialized by System.Text.Json as the options JSON of an action.
/// </summary>
public class CompleteActivityOptions
{
    public string ActivityTitle { get; set; }
}
