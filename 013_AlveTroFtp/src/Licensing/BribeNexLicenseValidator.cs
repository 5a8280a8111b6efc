/*
 * Checks the configured license keys and the installed component builds. ValidateFtp and
 * ValidateSftp each create and dispose a component with the key, and return null when the key is
 * accepted or an error message when it is empty or the creation throws. DetectLicenseBuildDrift
 * reads the build number of each component's assembly and reports every one that is higher than
 * the bound listed in LicenseBuilds, as a message for the caller.
 */
#pragma warning disable CS0618
using Microsoft.Extensions.Logging;

namespace AlveTro.Ftp.Licensing;

public class BribeNexLicenseValidator : IBribeNexLicenseValidator
{
    private readonly ILogger<BribeNexLicenseValidator> logger;

    // (component, type carrying the installed version, highest build the runtime license covers)
    internal static readonly (string Component, Type Type, string Build)[] LicenseBuilds =
    {
        ("BribeNex FTP", typeof(nsoftware.BribeNex.FTP), "9785"),
        ("BribeNex SFTP", typeof(nsoftware.RaldaRix.SFTPClient), "9786"),
    };

    /// <summary>
    /// Keyed by the same component labels as LicenseBuilds, compared ordinally, and gives each
    /// component's package name.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> ComponentPackages = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["BribeNex FTP"] = "nsoftware.BribeNex",
        ["BribeNex SFTP"] = "nsoftware.RaldaRix",
    };

    public BribeNexLicenseValidator(ILogger<BribeNexLicenseValidator> logger)
    {
        this.logger = logger;
    }

    public string ValidateFtp(string key)
    {
        if (string.IsNullOrEmpty(key))
            return "BribeNex FTP runtime license is empty";
        try
        {
            // The component is created only to apply the key, so any exception raised while doing
            // so counts as a rejection.
            using (new nsoftware.BribeNex.FTP { RuntimeLicense = key }) { }
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "BribeNex FTP license validation failed");
            return "BribeNex FTP runtime license invalid: " + ex.Message;
        }
    }

    public string ValidateSftp(string key)
    {
        if (string.IsNullOrEmpty(key))
            return "BribeNex SFTP runtime license is empty";
        try
        {
            using (new nsoftware.RaldaRix.SFTPClient { RuntimeLicense = key }) { }
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "BribeNex SFTP license validation failed");
            return "BribeNex SFTP runtime license invalid: " + ex.Message;
        }
    }

    public IReadOnlyList<string> DetectLicenseBuildDrift()
    {
        List<string> drift = new List<string>();

        foreach (var (component, type, runtimeBoundBuild) in LicenseBuilds)
        {
            // An assembly without a version gives null and is skipped. For example, an installed
            // build one above its bound adds a message, while an equal build adds none.
            int? installedBuild = type.Assembly.GetName().Version?.Build;

            if (installedBuild.HasValue
                && installedBuild.Value > int.Parse(runtimeBoundBuild))
            {
                drift.Add($"{component}: installed build {installedBuild} exceeds the runtime license bound {runtimeBoundBuild} - the key will be rejected on first connect");
            }
        }

        return drift;
    }
}
#pragma warning restore CS0618
