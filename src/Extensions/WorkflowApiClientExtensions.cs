using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talrenia.Workflow.Abstractions;
using Talrenia.Workflow.Testability;

namespace Talrenia.Workflow.Extensions;

/// <summary>
/// Configuration options for WorkflowApiClient service registration and behavior customization.
/// Allows consumers to override default implementations of abstraction interfaces with custom business logic.
/// </summary>
/// <remarks>
/// These options enable pluggable integration points for contact resolution, business hours calculation,
/// event handling, workflow persistence, and estimation. Unspecified options use built-in default (null/no-op) implementations.
/// </remarks>
public class WorkflowApiOptions
{
    /// <summary>
    /// Gets or sets the implementation type for IContactResolver.
    /// If null, a null-safe default implementation (NullContactResolver) is registered.
    /// </summary>
    public Type? ContactResolverType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for IBusinessHoursCalculator.
    /// If null, a weekend-aware default implementation is registered.
    /// </summary>
    public Type? BusinessHoursCalculatorType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for IWorkflowEventHandler.
    /// If null, a no-op default implementation (NullWorkflowEventHandler) is registered.
    /// </summary>
    public Type? EventHandlerType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for IWorkflowRepository.
    /// If null, the default EF Core-based repository implementation is registered.
    /// </summary>
    public Type? WorkflowRepositoryType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for IWorkflowActivityTree.
    /// If null, the default in-memory tree implementation is registered.
    /// </summary>
    public Type? WorkflowActivityTreeType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for IEstimationCalculator.
    /// If null, the default chained estimation calculator is registered.
    /// </summary>
    public Type? EstimationCalculatorType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for ITemplateFilter.
    /// If null, a null-safe default implementation (NullTemplateFilter) that allows all templates is registered.
    /// Consumers can provide custom implementations to filter templates by context or parameters (e.g., business hierarchy).
    /// </summary>
    public Type? TemplateFilterType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for IExternalSystemIntegration.
    /// If null, a null-safe default implementation (NullExternalSystemIntegration) that performs no external operations is registered.
    /// Consumers can provide custom implementations to sync activities/workflows with external systems (CRM, calendar, task managers).
    /// </summary>
    public Type? ExternalSystemIntegrationType { get; set; }

    /// <summary>
    /// Gets or sets the implementation type for ITemplateCodeValidator.
    /// If null, a default implementation that enforces code immutability when EnforceCodeImmutability is true.
    /// Consumers can provide custom implementations to implement alternative code immutability strategies.
    /// </summary>
    public Type? TemplateCodeValidatorType { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to enforce code immutability for existing workflow activities.
    /// When true, activity Code (EmailTemplateTitle) is immutable and cannot be changed after creation.
    /// When false, Code can be edited at any time.
    /// Default is true (immutable).
    /// </summary>
    public bool EnforceCodeImmutability { get; set; } = true;

    /// <summary>
    /// Gets or sets the implementation type for IScenarioDrivingDateCalculator.
    /// If null, a null-safe default implementation (NullScenarioDrivingDateCalculator) that returns the start date unchanged is registered.
    /// Consumers can provide custom implementations to calculate scenario driving dates based on business rules (e.g., working days, business hours).
    /// </summary>
    public Type? ScenarioDrivingDateCalculatorType { get; set; }
}

/// <summary>
/// Extension methods for configuring WorkflowApiClient services in dependency injection containers.
/// </summary>
/// <remarks>
/// Provides a fluent API for registering workflow services with optional customization of abstraction interface implementations.
/// </remarks>
public static class WorkflowApiServiceCollectionExtensions
{
    /// <summary>
    /// Registers WorkflowApiClient services in the dependency injection container with optional customization.
    /// </summary>
    /// <typeparam name="TKey">
    /// The key type for workflow entities (e.g., int, Guid, long).
    /// Must be a value type to ensure proper generic constraints.
    /// </typeparam>
    /// <param name="services">The service collection to register services into.</param>
    /// <param name="configure">
    /// Optional configuration action to customize service implementations.
    /// If not provided, default implementations are used (null-safe, no-op implementations).
    /// </param>
    /// <returns>The service collection for method chaining.</returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when services is null.
    /// </exception>
    /// <remarks>
    /// This method registers:
    /// <list type="bullet">
    /// <item><description><see cref="IContactResolver{TKey}"/> - Contact resolution or restriction logic</description></item>
    /// <item><description><see cref="IBusinessHoursCalculator"/> - Business day awareness (SLA-friendly)</description></item>
    /// <item><description><see cref="IWorkflowEventHandler{TKey}"/> - Activity and workflow lifecycle events</description></item>
    /// <item><description><see cref="IWorkflowRepository{TKey}"/> - Workflow persistence layer</description></item>
    /// <item><description><see cref="IWorkflowActivityTree{TKey}"/> - In-memory activity dependency graph</description></item>
    /// <item><description><see cref="IEstimationCalculator{TKey}"/> - Pluggable estimation strategy chain</description></item>
    /// </list>
    /// </remarks>
    /// <example>
    /// <code>
    /// // Basic registration with defaults
    /// services.AddWorkflowApi<int>();
    ///
    /// // Custom registration with custom estimation strategies
    /// services.AddWorkflowApi<int>(options =>
    /// {
    ///     options.EstimationCalculatorType = typeof(MyCustomEstimationCalculator);
    ///     options.BusinessHoursCalculatorType = typeof(MyWeekdayBusinessHoursCalculator);
    /// });
    /// </code>
    /// </example>
    public static IServiceCollection AddWorkflowApi<TKey>(
        this IServiceCollection services,
        Action<WorkflowApiOptions>? configure = null)
        where TKey : struct, IEquatable<TKey>
    {
        // The null check runs before the options are built, so a null collection fails before
        // anything is registered.
        ArgumentNullException.ThrowIfNull(services, nameof(services));

        // One options instance is filled once by the caller's action and then read by every branch
        // below. When configure is null, every option keeps its default and all built-in
        // implementations are used.
        var options = new WorkflowApiOptions();
        configure?.Invoke(options);

        // Register IContactResolver<TKey> with null-safe default or custom implementation
        if (options.ContactResolverType is not null)
        {
            // A mismatched custom type throws here, while the services are being registered, and
            // not later when the service is first resolved. The check runs even when the TryAdd
            // below ends up adding nothing.
            ValidateImplementsInterface(
                options.ContactResolverType,
                typeof(IContactResolver<TKey>),
                nameof(options.ContactResolverType));
            // TryAddScoped adds nothing if the service type is already registered. A registration
            // made before this method runs therefore wins over both the custom type and the
            // default. The same rule applies to every TryAdd in this method.
            services.TryAddScoped(typeof(IContactResolver<TKey>), options.ContactResolverType);
        }
        else
        {
            // The default is registered only when no type was given. Because TryAdd is used, an
            // earlier registration of this interface still takes precedence.
            services.TryAddScoped<IContactResolver<TKey>, NullContactResolver<TKey>>();
        }

        // Register IBusinessHoursCalculator with weekend-aware default or custom implementation
        if (options.BusinessHoursCalculatorType is not null)
        {
            ValidateImplementsInterface(
                options.BusinessHoursCalculatorType,
                typeof(IBusinessHoursCalculator),
                nameof(options.BusinessHoursCalculatorType));
            services.TryAddScoped(typeof(IBusinessHoursCalculator), options.BusinessHoursCalculatorType);
        }
        else
        {
            // The same precedence rules apply here: a custom type is used only when it was set,
            // and an earlier registration beats both.
            services.TryAddScoped<IBusinessHoursCalculator, StandardBusinessHoursCalculator>();
        }

        // Register IWorkflowEventHandler<TKey> with null-safe default or custom implementation
        if (options.EventHandlerType is not null)
        {
            ValidateImplementsInterface(
                options.EventHandlerType,
                typeof(IWorkflowEventHandler<TKey>),
                nameof(options.EventHandlerType));
            services.TryAddScoped(typeof(IWorkflowEventHandler<TKey>), options.EventHandlerType);
        }
        else
        {
            services.TryAddScoped<IWorkflowEventHandler<TKey>, NullWorkflowEventHandler<TKey>>();
        }

        // Register IWorkflowRepository<TKey> with EF Core implementation or custom implementation
        if (options.WorkflowRepositoryType is not null)
        {
            ValidateImplementsInterface(
                options.WorkflowRepositoryType,
                typeof(IWorkflowRepository<TKey>),
                nameof(options.WorkflowRepositoryType));
            services.TryAddScoped(typeof(IWorkflowRepository<TKey>), options.WorkflowRepositoryType);
        }
        else
        {
            services.TryAddScoped<IWorkflowRepository<TKey>, EfWorkflowRepository<TKey>>();
        }

        // Register IWorkflowActivityTree<TKey> with in-memory implementation or custom implementation
        if (options.WorkflowActivityTreeType is not null)
        {
            ValidateImplementsInterface(
                options.WorkflowActivityTreeType,
                typeof(IWorkflowActivityTree<TKey>),
                nameof(options.WorkflowActivityTreeType));
            services.TryAddScoped(typeof(IWorkflowActivityTree<TKey>), options.WorkflowActivityTreeType);
        }
        else
        {
            services.TryAddScoped<IWorkflowActivityTree<TKey>, WorkflowActivityTree<TKey>>();
        }

        // Register IEstimationCalculator<TKey> with chained default or custom implementation
        if (options.EstimationCalculatorType is not null)
        {
            ValidateImplementsInterface(
                options.EstimationCalculatorType,
                typeof(IEstimationCalculator<TKey>),
                nameof(options.EstimationCalculatorType));
            services.TryAddScoped(typeof(IEstimationCalculator<TKey>), options.EstimationCalculatorType);
        }
        else
        {
            services.TryAddScoped<IEstimationCalculator<TKey>, EstimationCalculator<TKey>>();
        }

        // Register ITemplateFilter with null-safe default or custom implementation
        if (options.TemplateFilterType is not null)
        {
            ValidateImplementsInterface(
                options.TemplateFilterType,
                typeof(ITemplateFilter),
                nameof(options.TemplateFilterType));
            services.TryAddScoped(typeof(ITemplateFilter), options.TemplateFilterType);
        }
        else
        {
            services.TryAddScoped<ITemplateFilter, NullTemplateFilter>();
        }

        // Register IExternalSystemIntegration<TKey> with null-safe default or custom implementation
        if (options.ExternalSystemIntegrationType is not null)
        {
            ValidateImplementsInterface(
                options.ExternalSystemIntegrationType,
                typeof(IExternalSystemIntegration<TKey>),
                nameof(options.ExternalSystemIntegrationType));
            services.TryAddScoped(typeof(IExternalSystemIntegration<TKey>), options.ExternalSystemIntegrationType);
        }
        else
        {
            services.TryAddScoped<IExternalSystemIntegration<TKey>, NullExternalSystemIntegration<TKey>>();
        }

        // Register ITemplateCodeValidator with default or custom implementation
        if (options.TemplateCodeValidatorType is not null)
        {
            ValidateImplementsInterface(
                options.TemplateCodeValidatorType,
                typeof(ITemplateCodeValidator),
                nameof(options.TemplateCodeValidatorType));
            services.TryAddScoped(typeof(ITemplateCodeValidator), options.TemplateCodeValidatorType);
        }
        else
        {
            // The factory captures EnforceCodeImmutability when it is registered, and every scope
            // gets a validator built with that value. The flag has no effect when
            // TemplateCodeValidatorType is set, because that type is registered instead.
            services.TryAddScoped<ITemplateCodeValidator>(
                sp => new TemplateCodeImmutabilityValidator(options.EnforceCodeImmutability));
        }

        // Register IScenarioDrivingDateCalculator<TKey> with null-safe default or custom implementation
        if (options.ScenarioDrivingDateCalculatorType is not null)
        {
            ValidateImplementsInterface(
                options.ScenarioDrivingDateCalculatorType,
                typeof(IScenarioDrivingDateCalculator<TKey>),
                nameof(options.ScenarioDrivingDateCalculatorType));
            services.TryAddScoped(typeof(IScenarioDrivingDateCalculator<TKey>), options.ScenarioDrivingDateCalculatorType);
        }
        else
        {
            services.TryAddScoped<IScenarioDrivingDateCalculator<TKey>, NullScenarioDrivingDateCalculator<TKey>>();
        }

        // The same collection is returned so calls can be chained.
        return services;
    }

    /// <summary>
    /// This method only tests assignability; it does not check that the type can be constructed. An
    /// abstract class or interface that implements the contract passes this check and fails only
    /// when the service is resolved.
    /// </summary>
    private static void ValidateImplementsInterface(Type implementationType, Type interfaceType, string optionName)
    {
        // IsAssignableFrom matches only the closed generic built from TKey. A type implementing
        // the interface for a different key type, for example IContactResolver<long> when TKey is
        // int, is rejected.
        if (!interfaceType.IsAssignableFrom(implementationType))
        {
            throw new InvalidOperationException(
                $"The type '{implementationType.FullName}' specified in {optionName} " +
                $"does not implement '{interfaceType.FullName}'. " +
                $"Ensure your custom type implements the required interface.");
        }
    }
}
