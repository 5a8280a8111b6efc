namespace AlveTro.Services.Background;

/// <summary>
/// Decision made on a client that could be the one the service runs on: should it offer the install.
/// <para>
/// The question is answered once per client (remembered by version, so an update re-asks) unless the
/// user chose not to be asked again.
/// </para>
/// </summary>
public sealed record ServiceInstallOfferInputs(
    bool IsVelopackInstall,
    bool IsUnattended,
    bool IsDemoLicense,
    bool ServiceInstalled,
    bool LocalSystemCanConnect,
    bool HasUpdateProblem,
    string CurrentVersion,
    ServiceInstallOfferState State);

/// <summary>
/// Every condition must hold; the cheapest local checks sit here so the server rollout is consulted
/// only when the client itself would ask. A blank current version never asks, and the version match
/// ignores case, so "1.2.0-RC" counts as answered by "1.2.0-rc".
/// </summary>
public static class ServiceInstallOfferPolicy
{
    /// <summary>True when the client should ask: Velopack install, not a demo build, not the unattended image, nothing installed yet, no update problem, not declined, not answered for this version yet, and the machine can log in as LocalSystem.</summary>
    public static bool ShouldAsk(ServiceInstallOfferInputs inputs) =>
        inputs.IsVelopackInstall
        && !inputs.IsUnattended
        && !inputs.IsDemoLicense
        && !inputs.ServiceInstalled
        && inputs.LocalSystemCanConnect
        && !inputs.HasUpdateProblem
        && !inputs.State.DontAskAgain
        && !string.IsNullOrWhiteSpace(inputs.CurrentVersion)
        && !string.Equals(inputs.State.AskedVersion, inputs.CurrentVersion, StringComparison.OrdinalIgnoreCase);
}
