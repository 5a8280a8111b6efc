using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services.SqlServerServices;

/// <summary>
/// Business logic 1.3.20.1 Sections B and C: recognise credentials shared from a LAN host and -
/// lazily, when a SQL Server instance that is reachable here was hosted by another AlveTro
/// PC - create, or simply show, the Windows or SQL login a new PC needs to connect.
/// </summary>
public interface ILanLoginService
{
    /// <summary>
    /// Finds the LAN host instance of an already-connected setup: the share folder that is
    /// drive-mapped (not the settings folder), and the host instances within it whose
    /// <c>SQLHosts</c> names the instance this PC is connected to.
    /// </summary>
    Task<LanHostInstance?> FindHostInstanceAsync();

    /// <summary>Whether a Windows or SQL login for this host instance was already created and stashed.</summary>
    bool HasSavedLogin(LanHostInstance host);

    /// <summary>
    /// The "Database Connection" screen's service line: show the saved Windows or SQL login for
    /// this host instance, or - when it was never created - create and save it (sysadmin required).
    /// </summary>
    Task<LanLoginOutcome> CreateOrShowAsync(LanHostInstance host, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces a previously created SQL login's password with a fresh one on the host
    /// instance and re-stashes the new credentials (used when a SQL user hits failed
    /// logins or lockout).
    /// </summary>
    Task<LanLoginOutcome> CreateNewPasswordAsync(LanHostInstance host, CancellationToken cancellationToken = default);
}
