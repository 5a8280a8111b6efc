using Microsoft.Extensions.Logging;
using Velopack.Logging;
using AlveTro.Services.ErrorReporting;

namespace AlveTro.Services;

/// <summary>
/// Routes Velopack's internal log messages into the app's Microsoft.Extensions.Logging pipeline.
/// On the dev machine, warnings and errors are downgraded to debug
/// so the Send Report dialog stays clean.
/// </summary>
public class VelopackLogger : IVelopackLogger
{
    private readonly ILogger<VelopackLogger> logger;
    /// <summary>
    /// Decided once per instance from the machine name and whether a debugger is attached at
    /// construction.
    /// </summary>
    private readonly bool isDevMachine =
        ErrorClassifier.IsDeveloperMachine(Environment.MachineName, System.Diagnostics.Debugger.IsAttached);

    public VelopackLogger(ILogger<VelopackLogger> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Null messages are logged as empty text so the logger never gets null.
    /// </summary>
    public void Log(VelopackLogLevel logLevel, string message, Exception? exception)
    {
        var target = MapLevel(logLevel);
        // Critical is never downgraded, so it still reaches the report on the dev machine.
        if (isDevMachine && (target == LogLevel.Warning || target == LogLevel.Error))
            target = LogLevel.Debug; // Keep dev noise out of the Send Report snapshot

        this.logger.Log(target, exception, message ?? string.Empty);
    }

    /// <summary>
    /// Unknown levels map to None, which the logger does not write.
    /// </summary>
    private LogLevel MapLevel(VelopackLogLevel level) => level switch
    {
        VelopackLogLevel.Debug => LogLevel.Debug,
        VelopackLogLevel.Information => LogLevel.Information,
        VelopackLogLevel.Warning => LogLevel.Warning,
        VelopackLogLevel.Error => LogLevel.Error,
        VelopackLogLevel.Critical => LogLevel.Critical,
        _ => LogLevel.None
    };
}
