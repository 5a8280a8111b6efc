using Microsoft.Win32;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Helpers for reading Windows version information from the registry.
    /// Supports Windows Server 2016 through Windows 11 / Server 2022 and beyond.
    /// </summary>
    public static class WindowsVersionDetail
    {
        /// <summary>
        /// Cached in static fields without locking. An empty value is not treated as cached, so the
        /// next call reads the registry again.
        /// </summary>
        private static string? currentBuild;
        private static string? productName;
        private static string? releaseId;

        /// <summary>
        /// The OS build number sourced directly from the registry, e.g. "19044" on Windows 10,
        /// "22000" on Windows 11 / Server 2022. Falls back to <see langword="Environment.OSVersion.Version.Build"/>
        /// if the registry path is inaccessible.
        /// </summary>
        public static string CurrentBuild
        {
            get
            {
                if (string.IsNullOrEmpty(currentBuild))
                {
                    try
                    {
                        // A missing key returns null and a missing value returns the empty
                        // default. Both are stored and returned as empty. The Environment fallback
                        // runs only when the registry read throws.
                        currentBuild = Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                            "CurrentBuild",
                            string.Empty)?.ToString() ?? string.Empty;

                        return currentBuild;
                    }
                    catch (Exception)
                    {
                        // Ignore - will fall through to the build number below
                    }

                    // Fall through to build number
                    currentBuild = Environment.OSVersion.Version.Build.ToString();
                }

                return currentBuild ?? string.Empty;
            }
        }

        /// <summary>
        /// The marketing product name as stored in the registry,
        /// e.g. "Windows 10 Enterprise", "Windows 11 Pro", "Windows Server 2016".
        /// Falls back to <see langword="Environment.OSVersion.Platform"/> if inaccessible.
        /// </summary>
        public static string ProductName
        {
            get
            {
                if (string.IsNullOrEmpty(productName))
                {
                    try
                    {
                        productName = Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                            "ProductName",
                            string.Empty)?.ToString() ?? string.Empty;
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }

                    // Unlike CurrentBuild, the platform fallback here also applies when the
                    // registry gives an empty name, not only on an exception.
                    if (string.IsNullOrEmpty(productName))
                    {
                        productName = Environment.OSVersion.Platform.ToString();
                    }
                }

                return productName ?? string.Empty;
            }
        }

        /// <summary>
        /// The display / feature-update identifier from the registry.
        /// Windows 10: "1607", "1709", "2004", "22H2", etc.
        /// Windows 11 / Server 2022: "21H2", "22H2", "23H2", "24H2", etc.
        /// Older (Server 2016): "1607" / "1703" still applies.
        /// Falls back to <see langword="Environment.OSVersion.Version.Minor"/> if inaccessible.
        /// </summary>
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
        public static string ReleaseId
#pragma warning restore CS0108 // Member hides inherited member; missing new keyword
        {
            get
            {
                if (string.IsNullOrEmpty(releaseId))
                {
                    try
                    {
                        // DisplayVersion is read first and ReleaseId second. An empty result is
                        // returned as is. The Minor version fallback runs only when a registry
                        // read throws.
                        releaseId = Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                            "DisplayVersion",
                            string.Empty)?.ToString();

                        if (string.IsNullOrEmpty(releaseId))
                        {
                            releaseId = Registry.GetValue(
                                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                "ReleaseId",
                                string.Empty)?.ToString() ?? string.Empty;
                        }

                        return releaseId;
                    }
                    catch (Exception)
                    {
                        // Ignore - will fall through to the build number below
                    }

                    releaseId = Environment.OSVersion.Version.Minor.ToString();
                }

                return releaseId ?? string.Empty;
            }
        }
    }
}
