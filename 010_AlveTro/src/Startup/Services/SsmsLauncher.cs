using System;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.Services
{
    /// <summary>
    /// Result of detecting whether SQL Server Management Studio (SSMS) is installed.
    /// </summary>
    public enum SsmsDetectionStatus
    {
        /// <summary>A current SSMS install was detected and is ready to launch.</summary>
        Installed,

        /// <summary>An install was found, but it's an older build that will not launch; a current SSMS needs to be installed.</summary>
        OutdatedVersion,

        /// <summary>No SSMS install was found in any known location.</summary>
        NotInstalled,
    }

    /// <summary>
    /// Version and InstallPath may be null, e.g. when Status is NotInstalled.
    /// </summary>
    public record SsmsInfo(SsmsDetectionStatus Status, string? Version, string? InstallPath);
}
