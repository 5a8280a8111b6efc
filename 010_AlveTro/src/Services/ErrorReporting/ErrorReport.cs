using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveTro.Common.Models.ErrorReporting;

/// <summary>
/// One reportable error as shipped to the LorraBex error-reporting collector: what failed (type,
/// message, stack, logger), how bad it was, a fingerprint that groups identical failures, and the
/// session it happened in (stamped by the reporting service).
/// </summary>
public class ErrorReport
{
    public string ExceptionType { get; set; } = string.Empty;

    /// <summary>The rendered message, at most 2000 characters.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>The exception's full text, at most 8000 characters; null without an exception.</summary>
    public string? StackTrace { get; set; }

    public string LoggerCategory { get; set; } = string.Empty;

    /// <summary>"Error" or "Critical".</summary>
    public string Severity { get; set; } = "Error";

    public string ErrorFingerprint { get; set; } = string.Empty;

    public string? StoreNumber { get; set; }
    public string? StoreName { get; set; }
    public string? VendorType { get; set; }
    public string? PointOfSaleName { get; set; }
    public string? AppVersion { get; set; }
    public string? MachineName { get; set; }

    private static readonly Regex GuidPattern = new(
        @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b", RegexOptions.Compiled);

    private static readonly Regex NumberPattern = new(@"\d+", RegexOptions.Compiled);

    /// <summary>
    /// SHA-256 (hex) of the exception type, logger, message and fault site. Numbers and GUIDs in
    /// the message are masked first, so the same failure with different ids, counts or times
    /// gets the same fingerprint.
    /// </summary>
    public static string ComputeFingerprint(string exceptionType, string loggerCategory, string message, string faultDiscriminator)
    {
        var normalizedMessage = NumberPattern.Replace(GuidPattern.Replace(message ?? string.Empty, "{guid}"), "#");
        var text = string.Join('\n', exceptionType ?? string.Empty, loggerCategory ?? string.Empty, normalizedMessage, faultDiscriminator ?? string.Empty);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Where the fault started: the innermost exception's type and the method that threw it
    /// ("Type@Namespace.Class.Method"); empty without an exception.
    /// </summary>
    public static string BuildFaultDiscriminator(Exception? exception)
    {
        if (exception is null)
            return string.Empty;

        var root = exception.GetBaseException();
        var site = root.TargetSite is { } method
            ? $"{method.DeclaringType?.FullName}.{method.Name}"
            : string.Empty;
        return $"{root.GetType().FullName}@{site}";
    }
}

/// <summary>
/// A store's temporary diagnostic setting from the collector: report events from this level up
/// (a Serilog level name) until it expires.
/// </summary>
public class ClientDiagnosticConfig
{
    public string MinimumLogLevel { get; set; } = "Error";

    public DateTime ExpiresAt { get; set; }
}
