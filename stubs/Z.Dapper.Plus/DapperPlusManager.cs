// Stand-in for Z.Dapper.Plus (ZZZ Projects), not the real library: its manager's licence members,
// the only members AlveTro calls. The key format of the real library is not known here and no key
// may be made, so no licence ever validates: AddLicense only stores the name and key, and
// ValidateLicense always answers false with the reason.
namespace Z.Dapper.Plus;

public enum DapperProviderType
{
    SqlServer,
}

public static class DapperPlusManager
{
    private static readonly object Sync = new();
    private static string? licenseName;
    private static string? licenseKey;

    public static void AddLicense(string licenseName, string licenseKey)
    {
        lock (Sync)
        {
            DapperPlusManager.licenseName = licenseName;
            DapperPlusManager.licenseKey = licenseKey;
        }
    }

    public static bool ValidateLicense(out string licenseErrorMessage, DapperProviderType providerType)
    {
        lock (Sync)
        {
            licenseErrorMessage = string.IsNullOrEmpty(licenseName) || string.IsNullOrEmpty(licenseKey)
                ? $"No Z.Dapper.Plus license has been added for {providerType}."
                : $"The Z.Dapper.Plus license '{licenseName}' is not accepted for {providerType}: this stand-in validates no license key.";
        }
        return false;
    }
}
