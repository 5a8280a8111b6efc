using AlveTro.Common.Helper;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Startup.Services;

/// <summary>
/// The configurator's connect result read back from a diagnostic RE-CHECK (Retry Connect / Check
/// again): the diagnostic report, the resolved server choice, and whether SQL Server could be
/// reached.
/// </summary>
public sealed class RemoteConnectionCheckResult
{
    /// <summary>The page report: the ordered diagnostic steps.</summary>
    public required ConnectionDiagnosticReport Report { get; init; }

    /// <summary>Effective server choice from the REMOTE configurator (the resolved instance name).</summary>
    public RemoteServerNameChoice? ServerChoice { get; init; }

    /// <summary>True when the remote configurator could reach SQL Server with the credentials.</summary>
    public bool CanConnect { get; init; }
}
