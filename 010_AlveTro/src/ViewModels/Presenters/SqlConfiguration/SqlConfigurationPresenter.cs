/*
 * Opens the database configuration window modally with a view model from the static DI accessor.
 * One mode is for database errors and the other is for license issues, which sets
 * ShowLicenseTabOnStartup. Each method blocks until the window closes and always returns true,
 * whatever the user did.
 */
using AlveTro.Startup.Services;
using AlveTro.Services.StartupServices.StartupSteps.CheckSqlConnectionStatus;
using AlveTro.Extensions;

namespace AlveTro.ViewModels.Presenters.SqlConfiguration;

public class SqlConfigurationPresenter
{
    public SqlConfigurationPresenter()
    {
    }

    public async Task<bool> ShowSqlConfigurationAsync(
        string errorMessage,
        CheckSqlConnectionStatusResult? result = null)
    {
        // Completes at once, so the rest runs synchronously on the calling thread. ShowDialog
        // requires that thread to be the UI thread.
        await Task.Delay(0);

        DatabaseConfigurationWindow window = Extensions.DI.Get<DatabaseConfigurationWindow>();
        DatabaseConfigurationViewModel viewModel = Extensions.DI.Get<DatabaseConfigurationViewModel>();

        viewModel.WindowTitle = "Database Connection Configuration";
        viewModel.StartupErrorMessage = errorMessage;
        viewModel.StartupResult = result;
        // Opens on the database settings rather than the license tab.
        viewModel.ShowLicenseTabOnStartup = false;

        window.DataContext = viewModel;
        window.ShowDialog();

        return true;
    }

    public async Task<bool> ShowSqlConfigurationForLicenseAsync(
        string errorMessage,
        LicenseValidationResult licenseResult)
    {
        await Task.Delay(0);

        DatabaseConfigurationWindow window = Extensions.DI.Get<DatabaseConfigurationWindow>();
        DatabaseConfigurationViewModel viewModel = Extensions.DI.Get<DatabaseConfigurationViewModel>();

        viewModel.WindowTitle = "License Configuration";
        viewModel.StartupErrorMessage = errorMessage;
        viewModel.LicenseValidationResult = licenseResult;
        // Opens on the license tab, and the license result replaces the SQL status result.
        viewModel.ShowLicenseTabOnStartup = true;

        window.DataContext = viewModel;
        window.ShowDialog();

        return true;
    }

}
