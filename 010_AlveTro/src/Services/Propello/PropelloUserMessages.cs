/*
 * Chooses a failure kind, a title and a message for a failed portal operation. It works from the
 * exception's type name, an optional message, step and HTTP status, and a cancelled flag.
 * Cancellation is checked first and overrides any type name. Otherwise the name selects one case,
 * and names that match no constant are treated as portal or network trouble. Every case except the
 * permission one appends the raw message through Detail.
 */
namespace AlveTro.Services.Propello;

/// <summary>
/// Maps a Propello failure to the words the user sees. Pure (no I/O).
/// The exception types are matched by NAME here.
/// </summary>
public static class PropelloUserMessages
{
    /// <summary>
    /// These constants are matched against the name given to Describe by exact string comparison,
    /// so a type whose name differs falls to the default case.
    /// </summary>
    public const string AuthExceptionName = "PropelloAuthException";
    public const string PermissionExceptionName = "PropelloPermissionException";
    public const string ReportTimeoutExceptionName = "PropelloReportTimeoutException";
    public const string EndpointChangedExceptionName = "PropelloEndpointChangedException";

    /// <summary>The rights the assigned Propello user needs.</summary>
    public const string RequiredRights =
        "The Propello user needs: Product access, \"save grid profiles\", Alert Overview, Pricing / Price Review, and the Task Log viewer.";

    public static PropelloUserError Describe(string exceptionTypeName, string? message, string? step, int? status, bool cancelled)
    {
        // The cancelled flag wins even when the name is the auth or permission one.
        if (cancelled)
            return new PropelloUserError(PropelloFailureKind.Cancelled, "Cancelled", "The Propello operation was cancelled.");

        switch (exceptionTypeName)
        {
            case AuthExceptionName:
                return new PropelloUserError(
                    PropelloFailureKind.BadCredentials,
                    "Propello login failed",
                    "Propello rejected the username or password. Check the Propello credentials in Tools > Options > Propello and try again." +
                    Detail(message));

            // Uses step and status instead of the raw message: a null step shows as 'unknown' and
            // a null status as '?'.
            case PermissionExceptionName:
                return new PropelloUserError(
                    PropelloFailureKind.Permission,
                    "Propello permissions problem",
                    $"The Propello user signed in, but Propello refused the step '{step ?? "unknown"}' (HTTP {status?.ToString() ?? "?"}).\n\n" +
                    "This is almost always a permissions issue with the assigned Propello credentials — " +
                    "the user cannot create or read the \"AlveTro (Auto)\" view or the data behind it. " +
                    $"{RequiredRights}\n\n" +
                    "Ask your Propello administrator to grant these rights to this user, then click Save & Test again.");

            // Shares the PortalOrNetwork kind with the endpoint and default cases; only the title
            // and text differ.
            case ReportTimeoutExceptionName:
                return new PropelloUserError(
                    PropelloFailureKind.PortalOrNetwork,
                    "Propello did not finish in time",
                    "Propello did not finish the job within the allowed time. Try again later; if it keeps happening, contact LorraBex support." +
                    Detail(message));

            case EndpointChangedExceptionName:
                return new PropelloUserError(
                    PropelloFailureKind.PortalOrNetwork,
                    "Propello answered unexpectedly",
                    "Propello answered in a way AlveTro did not expect — the Propello portal may have changed. Contact LorraBex support." +
                    Detail(message));

            // Any name that is not listed, including null, ends up here as PortalOrNetwork.
            default:
                return new PropelloUserError(
                    PropelloFailureKind.PortalOrNetwork,
                    "Could not reach Propello",
                    "AlveTro could not complete the request to Propello. Check the Propello URL and the internet connection, then try again." +
                    Detail(message));
        }
    }

    /// <summary>
    /// A blank or null message adds nothing. Otherwise two newlines and a label come first; for
    /// example, 'timeout' gives "\n\nTechnical detail (for support): timeout".
    /// </summary>
    private static string Detail(string? message)
        => string.IsNullOrWhiteSpace(message) ? string.Empty : "\n\nTechnical detail (for support): " + message;
}
