/*
 * Exposes the two configured license keys and a way to reload them.
 */
namespace AlveTro.Ftp.Licensing;

public interface IBribeNexLicenseService
{
    string BribeNex { get; }
    string RaldaRix { get; }
    Task InitializeAsync();
}
