using System.ComponentModel;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;

namespace AlveTro.Services.ErrorReporting;

/// <summary>
/// Classification helpers for diagnostic <c>ErrorReport</c> capture:
/// developer-machine suppression gating and advisory (non-reportable) exception
/// filtering.
/// </summary>
public static class ErrorClassifier
{
    /// <summary>
    /// SqlExceptions marking a session that is gone — the pipeline reconnects
    /// and retries regardless of timing, so they are advisory, not errors.
    /// 20/121 are TCP transport drops; the rest are the observed database
    /// session kills.
    /// </summary>
    private static readonly HashSet<int> ConnectionDropNumbers =
        [233, 64, 20, 121, 10053, 10054, 11, 19];

    /// <summary>
    /// Socket errors on an abandoned connect attempt.
    /// </summary>
    private static readonly HashSet<SocketError> AbandonedConnectSocketErrors =
        [
            SocketError.TimedOut,
            SocketError.HostUnreachable,
            SocketError.ConnectionRefused,
            SocketError.OperationAborted
        ];

    /// <summary>
    /// Developer machines that do not identify themselves by debugger attachment —
    /// e.g. Visual Studio's "Attach to Process → Managed" on a Release build. Add
    /// new dev boxes here. Match is case-insensitive on the network name.
    /// </summary>
    private static readonly HashSet<string> DeveloperMachines = new(StringComparer.OrdinalIgnoreCase)
    {
        "DEVBOX-01",
        "DEVBOX-02",
    };

    /// <summary>
    /// Returns true when cloud error reporting should be suppressed on this
    /// machine entirely. Errors are still logged locally through Serilog — only
    /// the ship-to-collector path is disabled.
    /// </summary>
    /// <remarks>
    /// Two signals, either one is sufficient:
    /// <list type="number">
    /// <item><c>debuggerAttached</c> — <see cref="System.Diagnostics.Debugger.IsAttached"/>
    /// at startup. Catches a Visual Studio F5 and any other explicit debugger launch.</item>
    /// <item>The machine matches <see cref="DeveloperMachines"/> — catches "Attach to Process → Managed"
    /// against a Release build, which leaves <c>IsAttached</c> false at startup, but is
    /// unmistakably a developer machine.</item>
    /// </list>
    /// </remarks>
    /// <param name="machineName">Current machine's network name.</param>
    /// <param name="debuggerAttached">Result of <see cref="System.Diagnostics.Debugger.IsAttached"/> at startup.</param>
    public static bool IsDeveloperMachine(string? machineName, bool debuggerAttached)
    {
        // A debugger attached at startup suppresses reporting regardless of the machine name.
        if (debuggerAttached)
        {
            return true;
        }

        // A null name becomes empty and surrounding whitespace is trimmed before the
        // case-insensitive lookup, so a null name is never treated as a developer machine.
        var name = (machineName ?? string.Empty).Trim();
        return DeveloperMachines.Contains(name);
    }

    /// <summary>
    /// Returns true when the captured event is advisory only and must never reach
    /// the collector.
    /// </summary>
    public static bool IsNonReportable(
        Exception? ex,
        string exceptionType,
        string loggerCategory,
        string message)
    {
        // Updater log events are dropped before any exception inspection, so even a timeout logged
        // under this category is never reported.
        if (loggerCategory.Contains("VelopackLogger", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Intentional backup-cancel fast path / already-reported file-import notices.
        if (exceptionType is "BackupFailedException" or "FileHelpersException")
        {
            return true;
        }

        // The chain is materialised once because every later check walks it again.
        var causes = Unwrap(ex).ToList();

        // Native error 1223 anywhere in the chain marks the event as advisory.
        if (causes.Any(e => e is Win32Exception { NativeErrorCode: 1223 }))
        {
            return true;
        }

        // An "Unobserved task exception" wrapping an abandoned connect — a connect
        // that timed out or was refused with an unawaited task behind it.
        if (message.StartsWith("Unobserved task exception", StringComparison.Ordinal) &&
            causes.Any(e => e is SocketException se &&
                AbandonedConnectSocketErrors.Contains(se.SocketErrorCode)))
        {
            // Abandoned connects are dropped only when the message carries the unobserved-task
            // prefix; the same socket errors under any other message fall through to the checks
            // below.
            return true;
        }

        // A timeout anywhere in the chain (outer message or any inner) is always
        // reported, even when the rest of the chain looks like a dropped connection.
        string chainText = string.Join('\n', causes.Select(e => e.Message).Prepend(message));
        // This timeout check must run before the connection-drop checks below. Otherwise a timeout
        // whose chain also holds a drop number or drop text would be silenced.
        if (causes.Any(e => e is SqlException { Number: -2 }) ||
            chainText.Contains("Execution Timeout Expired", StringComparison.OrdinalIgnoreCase) ||
            chainText.Contains("wait operation timed out", StringComparison.OrdinalIgnoreCase) ||
            chainText.Contains("Command Timeout expired", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Drop numbers are tested only on SqlException instances found in the chain; a bare number
        // in message text does not match.
        if (causes.Any(e => e is SqlException s && ConnectionDropNumbers.Contains(s.Number)))
        {
            return true;
        }

        // Both conditions are required: the text alone, without an InvalidOperationException in
        // the chain, is still reported.
        if (causes.Any(e => e is InvalidOperationException) &&
            chainText.Contains("connection is closed", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (chainText.Contains("transport-level error", StringComparison.OrdinalIgnoreCase) ||
            chainText.Contains("forcibly closed by the remote host", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Backup device and termination failures are advisory, matched on text anywhere in the
        // chain.
        if (chainText.Contains("Cannot open backup device", StringComparison.OrdinalIgnoreCase) ||
            chainText.Contains("BACKUP DATABASE is terminating", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Yields the exception itself first, then its inner chain depth-first. A null input yields
    /// nothing.
    /// </summary>
    private static IEnumerable<Exception> Unwrap(Exception? ex)
    {
        var current = ex;
        while (current is not null)
        {
            yield return current;

            // An AggregateException fans out to every inner exception, recursively. Its
            // InnerException is not followed separately, hence the break.
            if (current is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                {
                    foreach (var nested in Unwrap(inner))
                    {
                        yield return nested;
                    }
                }

                break;
            }

            current = current.InnerException;
        }
    }
}
