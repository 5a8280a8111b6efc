/*
 * Checks license keys and reports component builds above their license bounds.
 */
namespace AlveTro.Ftp.Licensing;

public interface IBribeNexLicenseValidator
{
    string ValidateFtp(string key);
    string ValidateSftp(string key);
    IReadOnlyList<string> DetectLicenseBuildDrift();
}
