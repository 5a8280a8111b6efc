namespace AlveTro.DataImport.Services;

/// <summary>
/// Builds the message shown when a connection to the Epicor Eagle server fails.
/// </summary>
public static class EpicorConnectionFailureMessage
{
    /// <summary>
    /// The kind of connection failure, as classified from the error text.
    /// </summary>
    public enum FailureKind
    {
        /// <summary>No signature for this text; generic guidance.</summary>
        Unknown,

        /// <summary>
        /// The connection could not be established (refused, timed out, host unreachable or unknown).
        /// </summary>
        NeverConnected,

        /// <summary>
        /// The server accepted the connection and then disconnected.
        /// </summary>
        ConnectedThenDropped,

        /// <summary>
        /// The server rejected the sign-in.
        /// </summary>
        AuthenticationRejected,
    }

    /// <summary>
    /// Classifies a failure from its error text.
    /// </summary>
    public static FailureKind Classify(string? underlyingError)
    {
        if (string.IsNullOrWhiteSpace(underlyingError))
            return FailureKind.Unknown;

        // Order matters: authentication is checked first, so a text containing both "password" and
        // "timeout" is classified as a rejected sign-in.
        if (Contains(underlyingError, "authentication fail")
            || Contains(underlyingError, "authentication error")
            || Contains(underlyingError, "password")
            || Contains(underlyingError, "permission denied")
            || Contains(underlyingError, "login incorrect"))
            return FailureKind.AuthenticationRejected;

        // Checked before the dropped-connection phrases, so "connection timed out" counts as never
        // connected even if it also says "disconnected".
        if (Contains(underlyingError, "refused")
            || Contains(underlyingError, "timed out")
            || Contains(underlyingError, "timeout")
            || Contains(underlyingError, "unreachable")
            || Contains(underlyingError, "no such host")
            || Contains(underlyingError, "could not resolve")
            || Contains(underlyingError, "unknown host"))
            return FailureKind.NeverConnected;

        // "reset" and "disconnected" are broad; this branch runs only when no earlier phrase
        // matched.
        if (Contains(underlyingError, "server disconnected")
            || Contains(underlyingError, "waiting for packet")
            || Contains(underlyingError, "reset")
            || Contains(underlyingError, "connection closed")
            || Contains(underlyingError, "disconnected"))
            return FailureKind.ConnectedThenDropped;

        return FailureKind.Unknown;
    }

    /// <param name="host">Server host, as configured.</param>
    /// <param name="port">Server port, as configured.</param>
    /// <param name="underlyingError">The error text of the failure.</param>
    /// <param name="errorCode">The error code of the failure, if any.</param>
    public static string Build(string host, string port, string? underlyingError, int? errorCode)
    {
        var detail = string.IsNullOrWhiteSpace(underlyingError)
            ? "The server did not respond."
            : underlyingError.Trim();

        // An error code of 0 is treated as no code and left out of the message.
        if (errorCode is { } code && code != 0)
            detail = $"{detail} (error {code})";

        return $"Could not connect to the Epicor Eagle server at {host}:{port}.\n\n"
             + $"{detail}\n\n"
             + Guidance(Classify(underlyingError));
    }

    /// <summary>
    /// NeverConnected has no case of its own and gets the same address-check guidance as Unknown.
    /// </summary>
    private static string Guidance(FailureKind kind) => kind switch
    {
        FailureKind.ConnectedThenDropped =>
            "The server accepted the connection and then closed it, so the address and port " +
            "are reachable. The Eagle server may be down, restarting, or refusing new " +
            "connections — if your point of sale is also unavailable, start there. " +
            "Otherwise wait a few minutes, then use Tools > Options > Epicor > Troubleshoot " +
            "Connection to retest.",

        FailureKind.AuthenticationRejected =>
            "The server rejected the sign-in. Check the user name and password in " +
            "Tools > Options > Epicor, then use Troubleshoot Connection to retest.",

        _ => "Verify the server address in Tools > Options > Epicor, then use Troubleshoot " +
             "Connection to test it.",
    };

    /// <summary>
    /// Case-insensitive ordinal match, so casing differences in driver messages do not change the
    /// result.
    /// </summary>
    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
