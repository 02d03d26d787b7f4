/*
 * Base classes for actions. ActionBase keeps the service provider and copies the options JSON from
 * the settings, and ActivityActionBase adds the keyed settings. The TOptions layer converts
 * OptionsJson to and from a typed Options object with System.Text.Json, and the parameterless Run
 * calls the cancellable one with no cancellation.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace Talrenia.Workflow.Actions;

public abstract class ActionBase : IActivityAction
{
    protected readonly IServiceProvider serviceProvider;

    public ActionBase(IServiceProvider serviceProvider, ActionBaseSettings settings)
    {
        this.serviceProvider = serviceProvider;
        // OptionsJson is virtual, so for a TOptions subclass this assignment runs the overriding
        // setter and deserializes the options during base construction, before the subclass
        // constructor body runs.
        this.OptionsJson = settings.OptionsJson;
    }

    public virtual string OptionsJson { get; set; }

    public Task Run()
    {
        return Run(CancellationToken.None);
    }

    public abstract Task Run(CancellationToken cancellationToken);

    /// <summary>
    /// Defaults to true for every action unless a subclass overrides it.
    /// </summary>
    public virtual bool Display => true;
}

/// <summary>
/// An action run for an activity: it carries the workflow, activity and template rows it runs for.
/// </summary>
public abstract class ActivityActionBase<TKey> : ActionBase
    where TKey : struct, IEquatable<TKey>
{
    protected ActivityActionBaseSettings<TKey> Settings { get; }

    public ActivityActionBase(IServiceProvider serviceProvider, ActivityActionBaseSettings<TKey> settings) : base(serviceProvider, settings)
    {
        Settings = settings;
    }
}

public abstract class ActivityActionBase<TKey, TOptions> :  ActivityActionBase<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Set only through the OptionsJson setter.
    /// </summary>
    protected TOptions Options { get; private set; }

    public override string OptionsJson
    {
        get
        {
            // Having no options round-trips as an empty string, which the setter maps back to
            // default.
            if (Options == null)
            {
                return string.Empty;
            }

            // For example, CompleteActivityOptions with ActivityTitle "Review" serializes to
            // {"ActivityTitle":"Review"}.
            var optionsJson = JsonSerializer.Serialize(Options);
            return optionsJson;
        }
        set
        {
            // Null, or the empty string the getter returns for no options, clears the options to
            // the type's default.
            if (string.IsNullOrEmpty(value))
            {
                Options = default;
            }
            else
            {
                try
                {
                    Options = JsonSerializer.Deserialize<TOptions>(value);
                }
                catch
                {
                }
            }
        }
    }

    public ActivityActionBase(IServiceProvider serviceProvider, ActivityActionBaseSettings<TKey> settings) : base(serviceProvider, settings)
    {

    }
}

public abstract class ActivityActionBase<TKey, TOptions, TModel> : ActivityActionBase<TKey, TOptions>
    where TKey : struct, IEquatable<TKey>
    where TModel : class
{
    protected ActivityActionBase(IServiceProvider serviceProvider, ActivityActionBaseSettings<TKey> settings) : base(serviceProvider, settings)
    {
    }
}
