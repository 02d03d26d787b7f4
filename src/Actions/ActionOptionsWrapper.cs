/*
 * Wraps an action's options object of any reference type in one settable Options property.
 */
using Microsoft.Extensions.DependencyInjection;
using Reinforced.Typings.Attributes;
using System.Text.Json.Serialization;
using Talrenia.Workflow.Services;

namespace Talrenia.Workflow.Actions;

/// <summary>
/// Reinforced.Typings exports this class as a TypeScript interface.
/// </summary>
[TsInterface()]
public class ActionOptionsWrapper<T> where T : class
{
    public ActionOptionsWrapper(T options)
    {
        this.Options = options;
    }

    public T Options { get; set; }
}
