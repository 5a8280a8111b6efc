using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Service to check program installations and execute uninstallation programmatically.
/// </summary>
public interface IApplicationUninstallerService
{
    /// <summary>
    /// Looks a program up by identifier, with an optional display name and product code. On success
    /// it returns the uninstall command and the name that was found. The cancellation token allows
    /// a long scan to stop.
    /// </summary>
    Result<(string uninstallString, string displayName)> CheckProgramInstalled(
        string identifier, string displayName = null, string productCode = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attempts to uninstall locally using command-line parameters.
    /// </summary>
    Task<bool> AttemptUninstallAsync(string uninstallString, string appName);
}
