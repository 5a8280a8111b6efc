/*
 * Adapts an ordinary ILogger to EF Core's IDiagnosticsLogger for one logger category, so EF
 * diagnostic events are written through the Microsoft.Extensions.Logging pipeline. ShouldLog
 * accepts every event, and Log turns each event into text with the caller's formatter before
 * handing it to the wrapped logger. IsEnabled and BeginScope defer to that same logger, and
 * Options and DiagnosticSource build new objects on every read.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace AlveTro
{
    public class FakeDiagnosticsLogger<TCategory> : IDiagnosticsLogger<TCategory>
        where TCategory : LoggerCategory<TCategory>, new()
    {
        private readonly ILogger _logger;

        public FakeDiagnosticsLogger(ILogger<FakeDiagnosticsLogger<TCategory>> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Each read creates a new FakeLoggingOptions, which reports sensitive data logging and
        /// detailed errors as off.
        /// </summary>
        public ILoggingOptions Options => new FakeLoggingOptions();

        /// <summary>
        /// Every access creates a separate DiagnosticListener named "FakeDiagnostics", so no
        /// listener state is shared between reads.
        /// </summary>
        public DiagnosticSource DiagnosticSource => new DiagnosticListener("FakeDiagnostics");

        public LoggingDefinitions Definitions => throw new NotImplementedException();

        public ILogger Logger => throw new NotImplementedException();

        public IDbContextLogger DbContextLogger => throw new NotImplementedException();

        public IInterceptors Interceptors => throw new NotImplementedException();

        // ✅ Return true so ALL events go to Log() → which forwards to _logger
        public bool ShouldLog(EventId eventId) => true;

        /// <summary>
        /// Reports for every event that no event data object is needed.
        /// </summary>
        public bool NeedsEventData(EventId eventId) => false;

        public IDisposable BeginScope<TState>(TState state) => _logger.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => _logger.IsEnabled(logLevel);

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // The formatter runs here for every event, whatever the level, and only its string
            // reaches the wrapped logger, not the original state object.
            _logger.Log(logLevel, eventId, exception, formatter(state, exception));
        }

        public bool ShouldLogSensitiveData() => throw new NotImplementedException();
    }
}
