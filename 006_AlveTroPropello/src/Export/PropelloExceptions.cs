namespace AlveTro.Propello.Export;

/// <summary>
/// Sign-in refused or the session would not establish.
/// </summary>
public sealed class PropelloAuthException(string message) : Exception(message);

/// <summary>
/// Propello's own refusal to do what was asked. Carries the step and the
/// status it gave back.
/// </summary>
public sealed class PropelloPermissionException(string step, int status, string message)
    : Exception(message)
{
    /// <summary>
    /// The step name as the run reported it, so the operator can see where Propello said no.
    /// </summary>
    public string Step { get; } = step;
    /// <summary>
    /// The status Propello gave back for that step, kept as a plain number rather than an enum.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// The report did not produce a file inside the allowed time.
/// </summary>
public sealed class PropelloReportTimeoutException(string message) : Exception(message);

/// <summary>
/// Propello answered in a shape this client was not built against.
/// </summary>
public sealed class PropelloEndpointChangedException(string message) : Exception(message);
