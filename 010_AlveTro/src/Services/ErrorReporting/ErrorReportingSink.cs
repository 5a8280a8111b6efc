using AlveTro.Common.Models.ErrorReporting;
using AlveTro.Common.Services;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace AlveTro.Services.ErrorReporting;

/// <summary>
/// Serilog sink that captures reportable log events and enqueues them
/// for shipping to the LorraBex central error reporting collector.
/// </summary>
/// <remarks>
/// The sink forwards the event through the static <see cref="Service"/> reference,
/// which is set at startup; until then events pass through as a no-op.
/// Any failure inside the sink is swallowed — error reporting must never break
/// the host application.
/// </remarks>
public sealed class ErrorReportingSink : ILogEventSink
{
    /// <summary>
    /// Formatter that renders a log event's message text with its property
    /// values inserted literally.
    /// </summary>
    private static readonly MessageTemplateTextFormatter LiteralMessageFormatter =
        new("{Message:lj}");

    /// <summary>Set at startup; null until then.</summary>
    internal static IErrorReportingService? Service { get; set; }

    private static string RenderLiteralMessage(LogEvent logEvent)
    {
        using StringWriter sw = new();
        // The :lj format writes string properties without quotes, so the rendered text matches
        // what a user would read.
        LiteralMessageFormatter.Format(logEvent, sw);
        return sw.ToString();
    }

    /// <inheritdoc />
    public void Emit(LogEvent logEvent)
    {
        // One try wrapping everything — error reporting must never break the host
        try
        {
            // not initialized
            if (Service is null)
                return;

            // not severe enough
            if (logEvent.Level < Service.MinimumReportLevel)
                return;

            // No exception in this event at all — render the message text so
            // exception-less error events still describe their cause.
            string exceptionType = logEvent.Exception?.GetType().Name ?? "Unknown";
            // The message is rendered even when the event carries an exception, because both the
            // classification and the fingerprint use it.
            string renderedMessage = RenderLiteralMessage(logEvent);

            // Extract Logger Category
            string loggerCategory = logEvent.Properties.TryGetValue(
                    "SourceContext", 
                    out LogEventPropertyValue? sourceContext) 
                        ? sourceContext.ToString().Trim('"') 
                        : string.Empty;

            // Level filtering runs first, so classification only ever sees events at or above the
            // configured minimum.
            if (ErrorClassifier.IsNonReportable(
                logEvent.Exception,
                exceptionType,
                loggerCategory,
                renderedMessage))
            {
                return;
            }

            // Build ErrorReport
            ErrorReport report = new()
            {
                ExceptionType = exceptionType,
                // bound Message to the wire model's 2000-char limit
                Message = renderedMessage.Length > 2000
                    ? renderedMessage[..2000]
                    : renderedMessage,
                StackTrace = logEvent.Exception?.ToString() is { Length: > 0 } stack
                    ? stack.Length > 8000
                        ? stack[..8000]
                        : stack
                    : null,

                LoggerCategory = loggerCategory,
                Severity = logEvent.Level == LogEventLevel.Fatal ? "Critical" : "Error",

                // groups identical failures into one collector issue
                ErrorFingerprint = ErrorReport.ComputeFingerprint(
                    exceptionType,
                    loggerCategory,
                    renderedMessage,
                    ErrorReport.BuildFaultDiscriminator(logEvent.Exception))
            };

            // Enqueue returns without blocking; it silently drops the report when reporting is
            // suppressed or the queue is full.
            Service.Enqueue(report);
        }
        catch
        {
            // never let error reporting crash the host
        }
    }
}
