using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Detects and installs the OLE DB drivers needed to read Access and Excel files.
/// </summary>
public interface IOleDbDriverService
{
    /// <summary>
    /// Checks whether Microsoft.Jet.OLEDB.4.0 and/or Microsoft.ACE.OLEDB.12.0 are registered
    /// on the current machine by looking up their CLSIDs in HKCU and HKLM. Note: HKLM alone
    /// is not authoritative on x64 Windows — 32-bit OLE DB providers register into
    /// WOW6432Node and would be invisible to the native lookup.
    /// </summary>
    Task<OleDbDriverStatus> CheckAsync();

    /// <summary>
    /// Downloads and silently installs the Microsoft Access Database Engine matching
    /// the running process bitness. Triggers a UAC prompt. Always shuts the app down
    /// on success (Microsoft's own convention for this redist) so the driver registers
    /// cleanly when the user reopens.
    /// </summary>
    /// <param name="onStatus">Optional. Receives short human-readable status strings as
    /// each phase begins (e.g. "Downloading…", "Waiting for the installer to finish…").
    /// Lets the splash caption reflect what's actually happening — the install phases
    /// can take 30-60 seconds end-to-end with no other progress signal.</param>
    Task<OleDbInstallOutcome> InstallAsync(System.Action<string>? onStatus = null);
}
