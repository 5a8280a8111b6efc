/*
 * Validates the license asynchronously and, when that fails, can open a configuration window with
 * the failed result. It also refreshes license settings in the background, waits a bounded time
 * for pending validation, and raises LicenseStatusChanged.
 */
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Services;

public interface ILicenseValidationService
{
    Task<LicenseValidationResult> ValidateLicenseAsync();
    Task<LicenseConfigurationResult> ShowLicenseConfigurationWindowAsync(LicenseValidationResult failedResult = null);
    void SetSplashViewModel(SplashScreenNewViewModel splashViewModel);
    void RefreshLicenseSettingsInBackground();
    Task WaitForPendingValidationAsync(System.TimeSpan timeout);
    event System.EventHandler<LicenseStatusChangedEventArgs> LicenseStatusChanged;
}
