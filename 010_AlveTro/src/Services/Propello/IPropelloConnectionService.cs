using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Constants;

namespace AlveTro.Services.Propello;

/// <summary>
/// Customer credential connection (own portal account, resting token).
/// Logged-in gating: the feature's reads/writes never authenticate as anyone else.
/// </summary>
public interface IPropelloConnectionService
{
    /// <summary>
    /// Reads saved settings; the test and download calls are made with settings that have been
    /// saved.
    /// </summary>
    PropelloConnectionSettings GetSettings();
    Task SaveSettingsAsync(PropelloConnectionSettings settings);
    /// <summary>
    /// Coarse availability, separate from the enable flag and the remote block.
    /// </summary>
    PropelloDirectAvailability GetAvailability();

    /// <summary>The owner's on/off flag for this machine. Recorded as told; the effective
    /// state is <c>IsEnabled &amp;&amp; !IsRemotelyDisabled</c>, which is what gates usage.</summary>
    bool IsEnabled { get; }

    /// <summary>True while this machine's remote kill row is off. Turning the flag on does
    /// not flip this: the portal has to clear the block.</summary>
    bool IsRemotelyDisabled { get; }

    /// <summary>
    /// Only records the local flag; a remote block still wins.
    /// </summary>
    Task SetEnabledAsync(bool enabled);
    /// <summary>
    /// Takes the settings as a parameter, so unsaved entries can be tested before saving.
    /// </summary>
    Task<PropelloTestResult> TestConnectionAsync(PropelloConnectionSettings settings, IProgress<PropelloProgressInfo> progress, CancellationToken ct);
    Task<PropelloDownloadResult> DownloadExportAsync(string destinationFolder, IProgress<PropelloProgressInfo> progress, CancellationToken ct);
    /// <summary>
    /// One status per requested store; the collection may be empty.
    /// </summary>
    Task<IReadOnlyList<PropelloReviewStatus>> GetReviewStatusAsync(IReadOnlyCollection<string> storeNumbers, IProgress<PropelloProgressInfo> progress, CancellationToken ct);
    /// <summary>
    /// Sends price changes to the portal; the outcome reports the result for the batch.
    /// </summary>
    Task<PropelloPushOutcome> PushAsync(IReadOnlyList<PropelloPriceChange> changes, IProgress<PropelloProgressInfo> progress, CancellationToken ct);

    /// <summary>Any exception a Propello call can produce describes itself in plain language:
    /// the static items carry their own text, and a network or timeout failure — raw
    /// exceptions next to these items' friendly ones — is classified here instead of leaking
    /// its class name into a dialog.</summary>
    PropelloUserError Describe(System.Exception ex, CancellationToken ct);
}

/// <summary>Coarse outcome of an attempt to use the connection.</summary>
public enum PropelloFailureKind
{
    /// <summary>
    /// Cancelled is kept apart from the other kinds so a user cancel is not shown as an error.
    /// </summary>
    BadCredentials,
    Permission,
    PortalOrNetwork,
    Cancelled
}
