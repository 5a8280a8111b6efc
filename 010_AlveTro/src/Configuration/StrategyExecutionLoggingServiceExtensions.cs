using System;
using Microsoft.Extensions.DependencyInjection;
using AlveTro.Services;

namespace AlveTro.Configuration;

/// <summary>
/// Extension methods for configuring strategy execution logging services in dependency injection.
/// Provides easy registration of logging services in the application's service container.
/// </summary>
public static class StrategyExecutionLoggingServiceExtensions
{
    /// <summary>
    /// Adds strategy execution logging services to the service collection.
    /// Registers IStrategyExecutionLoggerService (as scoped) and IStrategyExecutionTrackingService (as singleton).
    /// </summary>
    /// <param name="services">Service collection to add services to.</param>
    /// <returns>Service collection for chaining.</returns>
    public static IServiceCollection AddStrategyExecutionLogging(
        this IServiceCollection services)
    {
        // Register the logging service as scoped (shared across execution within a request)
        // Scoped vs Singleton: Use Scoped since each execution context needs own logger instance
        // while sharing configuration across all instances
        services.AddScoped<IStrategyExecutionLoggerService, StrategyExecutionLoggerService>();

        // Register the tracking service as singleton (collects metadata from all executions)
        // Singleton: One tracker per application to aggregate stats from all executions
        services.AddSingleton<IStrategyExecutionTrackingService, StrategyExecutionTrackingService>();

        // Calling both overloads registers the scoped logger twice; with standard resolution the
        // last registration is the one resolved.
        return services;
    }

    /// <summary>
    /// Adds the strategy execution logging service with configuration options.
    /// Allows fine-tuning of logging behavior during service registration.
    /// </summary>
    /// <param name="services">Service collection to add services to.</param>
    /// <param name="configure">Configuration action for logging options.</param>
    /// <returns>Service collection for chaining.</returns>
    public static IServiceCollection AddStrategyExecutionLogging(
        this IServiceCollection services,
        Action<StrategyExecutionLoggingOptions> configure)
    {
        // The options are bound through the Options framework, so consumers read them as
        // IOptions<StrategyExecutionLoggingOptions>.
        services.Configure(configure);
        // This overload registers only the scoped logger; the singleton tracking service is added
        // only by the parameterless overload.
        services.AddScoped<IStrategyExecutionLoggerService, StrategyExecutionLoggerService>();
        return services;
    }
}

/// <summary>
/// Configuration options for strategy execution logging service.
/// Allows customization of logging behavior beyond default settings.
/// </summary>
public class StrategyExecutionLoggingOptions
{
    /// <summary>
    /// Custom log directory path.
    /// </summary>
    public string? CustomLogDirectory { get; set; }

    /// <summary>
    /// Whether to include detailed information in logs.
    /// </summary>
    public bool EnableDetailedLogging { get; set; } = true;

    /// <summary>
    /// Whether to include summary statistics in logs.
    /// </summary>
    public bool EnableSummaryLogging { get; set; } = true;

    /// <summary>
    /// Number of days to retain logs.
    /// </summary>
    public int LogRetentionDays { get; set; } = 30;

    /// <summary>
    /// Whether to include SQL statements in execution logs.
    /// Disable for privacy/security in production environments.
    /// </summary>
    public bool IncludeSqlInLogs { get; set; } = true;

    /// <summary>
    /// Whether to include stack traces in exception logs.
    /// Disable for privacy/security or to reduce log size.
    /// </summary>
    public bool IncludeStackTraces { get; set; } = true;

    /// <summary>
    /// Maximum number of log files to keep per strategy.
    /// </summary>
    public int MaxLogFilesPerStrategy { get; set; } = 100;
}
