// Stand-in for Z.BulkOperations (ZZZ Projects), not the real library: its licence manager, with
// only the members AlveTro calls. The key format of the real library is not known here and no key
// may be made, so no licence ever validates: AddLicense only stores the name and key, and
// ValidateLicense always answers false with the reason.
namespace Z.BulkOperations;

public enum ProviderType
{
    SqlServer,
}

public static class LicenseManager
{
    private static readonly object Sync = new();
    private static string? licenseName;
    private static string? licenseKey;

    public static void AddLicense(string licenseName, string licenseKey)
    {
        lock (Sync)
        {
            LicenseManager.licenseName = licenseName;
            LicenseManager.licenseKey = licenseKey;
        }
    }

    public static bool ValidateLicense(out string licenseErrorMessage, ProviderType providerType)
    {
        lock (Sync)
        {
            licenseErrorMessage = string.IsNullOrEmpty(licenseName) || string.IsNullOrEmpty(licenseKey)
                ? $"No Z.BulkOperations license has been added for {providerType}."
                : $"The Z.BulkOperations license '{licenseName}' is not accepted for {providerType}: this stand-in validates no license key.";
        }
        return false;
    }
}
