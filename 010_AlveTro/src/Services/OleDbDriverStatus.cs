using System.Runtime.InteropServices;

namespace AlveTro.Services;

/// <summary>
/// Snapshot of the state the SYBEFEN (Access Database Engine) OLE DB provider is in on this machine.
/// </summary>
public sealed record OleDbDriverStatus(
    bool Installed,
    Architecture ProcessArchitecture,
    Architecture OsArchitecture,
    bool ThirtyTwoBitOfficePresent,
    string Summary);
