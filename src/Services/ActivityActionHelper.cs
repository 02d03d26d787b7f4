/*
 * Runs the actions attached to a template activity. The configuration service finds the eligible
 * action classes in the loaded assemblies, lazily on the first read of ActionTypes.
 * ActivityActionHelper loads the template activity's action rows ordered by Sequence and matches
 * each row's TypeFullName against those types, logging and skipping rows with no match. It creates
 * each remaining action through the service provider with a settings object holding the workflow,
 * activity, template, template activity and row, then runs it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reflection;
using Talrenia.Workflow.Actions;
using Talrenia.Workflow.Data;

namespace Talrenia.Workflow.Services;

/// <summary>
/// Supplies the action types that an activity template's action rows may name.
/// </summary>
public interface IActivityActionHelperConfigurationService<TKey> where TKey : struct, IEquatable<TKey>
{
    IReadOnlyCollection<ActionTypeWrapper> ActionTypes { get; }
}

/// <summary>
/// Finds the actions in the loaded assemblies: every concrete IActivityAction marked with
/// ActivityActionAttribute whose AutoDiscover is set; a generic action is closed over TKey.
/// </summary>
public class ActivityActionHelperConfigurationService<TKey> : IActivityActionHelperConfigurationService<TKey>
    where TKey : struct, IEquatable<TKey>
{
    private IReadOnlyCollection<ActionTypeWrapper> actionTypes;

    /// <summary>
    /// Scans on first read and keeps the result, so action assemblies loaded after that read are
    /// never seen. Two first reads at the same moment may each scan, and the set assigned last is
    /// kept.
    /// </summary>
    public IReadOnlyCollection<ActionTypeWrapper> ActionTypes => actionTypes ??= Discover();

    private static IReadOnlyCollection<ActionTypeWrapper> Discover()
    {
        var result = new HashSet<ActionTypeWrapper>();
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
        {
            Type[] types;
            // When some types in an assembly fail to load, the ones that did load are still
            // scanned and the null entries are dropped.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }
            foreach (var type in types)
            {
                var attribute = type.GetCustomAttribute<ActivityActionAttribute>();
                // Interfaces count as abstract, so they are excluded here too.
                if (attribute == null || !attribute.AutoDiscover || type.IsAbstract || !typeof(IActivityAction).IsAssignableFrom(type))
                    continue;
                // A generic definition with one type parameter is closed over TKey; for example, a
                // Foo<> action becomes Foo<int> for an int key. MakeGenericType throws if TKey
                // breaks the action's constraints, which fails the whole scan.
                var actionType = type.IsGenericTypeDefinition && type.GetGenericArguments().Length == 1 ? type.MakeGenericType(typeof(TKey)) : type;
                // Definitions with two or more type parameters stay open and are dropped here.
                if (!actionType.ContainsGenericParameters)
                    result.Add(new ActionTypeWrapper(actionType, attribute));
            }
        }
        return result;
    }
}

/// <summary>
/// Builds and runs the actions (IWorkflowTemplateActivityAction rows) of a template activity, in
/// their sequence. A row names its action by TypeFullName; a generic action is named by its
/// generic definition.
/// </summary>
public class ActivityActionHelper<TKey> where TKey : struct, IEquatable<TKey>
{
    private readonly IServiceProvider serviceProvider;
    private readonly IWorkflowDbContext<TKey> db;
    private readonly ILogger<ActivityActionHelper<TKey>> logger;
    private readonly IActivityActionHelperConfigurationService<TKey> configurationService;

    public ActivityActionHelper(IServiceProvider serviceProvider, IWorkflowDbContext<TKey> db, ILogger<ActivityActionHelper<TKey>> logger, IActivityActionHelperConfigurationService<TKey> configurationService)
    {
        this.serviceProvider = serviceProvider;
        this.db = db;
        this.logger = logger;
        this.configurationService = configurationService;
    }

    public async Task RunActions(IWorkflowTemplate workflowTemplate, IWorkflowTemplateActivity workflowTemplateActivity, IWorkflow<TKey> workflow, IWorkflowActivity<TKey> workflowActivity, CancellationToken cancellationToken = default)
    {
        var actions = await db.WorkflowTemplateActivityAction
            .Where(a => a.WorkflowTemplateActivityID == workflowTemplateActivity.IDWorkflowTemplateActivity)
            .OrderBy(a => a.Sequence)
            .ToListAsync(cancellationToken);
        foreach (var action in actions)
        {
            // Closed generic types are compared by their definition's full name, so a row names a
            // generic action by that name, including its arity suffix such as `1. If several types
            // match, the set's order decides which one is taken.
            var actionType = configurationService.ActionTypes.FirstOrDefault(a =>
                (a.Type.IsGenericType ? a.Type.GetGenericTypeDefinition().FullName : a.Type.FullName) == action.TypeFullName);
            if (actionType == null)
            {
                logger.LogWarning("Action type {TypeFullName} of template activity {ID} was not found", action.TypeFullName, workflowTemplateActivity.IDWorkflowTemplateActivity);
                continue;
            }
            var settings = new ActivityActionBaseSettings<TKey>
            {
                OptionsJson = action.OptionsJson,
                workflowTemplate = workflowTemplate,
                workflow = workflow,
                workflowActivity = workflowActivity,
                workflowTemplateActivity = workflowTemplateActivity,
                workflowTemplateActivityAction = action,
            };
            // ActivatorUtilities hands the settings object to a constructor parameter of its type
            // and resolves the other parameters from serviceProvider.
            var instance = (IActivityAction)ActivatorUtilities.CreateInstance(serviceProvider, actionType.Type, settings);
            // Each action is awaited before the next starts, so an exception from one stops the
            // rest.
            await instance.Run(cancellationToken);
        }
    }
}
