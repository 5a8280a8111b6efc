using DevExpress.Mvvm;
using AlveTro.Common.Services;
using AlveTro.ViewModels;
using AlveTro.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace AlveTro.Extensions;

public static class MainMMViewModelConnectionExtensions
{
    /// <summary>
    /// Static state: each call to InitializeConnectionChangeHandling overwrites these for every
    /// view model and adds another event subscription.
    /// </summary>
    private static ILogger<MainMMViewModel>? _logger;
    private static IConnectionChangeCoordinator? _connectionCoordinator;
    private static IUIRefreshService? _uiRefreshService;

    /// <summary>
    /// Initialize connection change handling for the MainMMViewModel
    /// This should be called after the ViewModel is constructed and services are initialized
    /// </summary>
    public static void InitializeConnectionChangeHandling(this MainMMViewModel viewModel, IServiceProvider serviceProvider)
    {
        _logger = serviceProvider.GetService<ILogger<MainMMViewModel>>();
        _connectionCoordinator = serviceProvider.GetService<IConnectionChangeCoordinator>();
        _uiRefreshService = serviceProvider.GetService<IUIRefreshService>();

        if (_connectionCoordinator != null)
        {
            // Hook up the UI refresh event
            _connectionCoordinator.UIRefreshNeeded += async (sender, args) =>
            {
                await HandleUIRefreshNeededAsync(viewModel, args);
            };
        }

        var connectionProvider = serviceProvider.GetService<Common.Services.IConnectionStringProvider>();
        if (connectionProvider != null)
        {
            _logger?.LogInformation("Connection change handling initialized for MainMMViewModel");
        }
    }

    /// <summary>
    /// Handles UI refresh needed events from the ConnectionChangeCoordinator
    /// </summary>
    private static async Task HandleUIRefreshNeededAsync(MainMMViewModel viewModel, UIRefreshNeededEventArgs args)
    {
        // IsBusy is cleared in every case, even when no refresh service is registered and nothing
        // ran.
        try
        {
            _logger?.LogInformation("UI refresh needed after connection change coordination");

            if (_uiRefreshService != null)
            {
                // Update status to indicate refresh in progress
                viewModel.StatusBarText = "Refreshing user interface...";

                // Perform comprehensive UI refresh
                await _uiRefreshService.RefreshUIAfterConnectionChangeAsync(viewModel);

                // Update final status
                viewModel.StatusBarText = "Database connection updated successfully";

                _logger?.LogInformation("Database connection and UI refresh completed successfully");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error during UI refresh after connection change");

            // Update status to indicate error
            viewModel.StatusBarText = "Error refreshing user interface";

            // Show error to user
            viewModel.MessageBoxService?.ShowMessage(
                "Error refreshing user interface after database change. Some features may not work correctly until the application is restarted.",
                "UI Refresh Error",
                MessageButton.OK,
                MessageIcon.Stop);
        }
        finally
        {
            // Clear busy state
            viewModel.IsBusy = false;
        }
    }

    /// <summary>
    /// Manual method to trigger UI refresh (for testing or manual refresh scenarios)
    /// </summary>
    public static async Task RefreshUIAsync(this MainMMViewModel viewModel)
    {
        try
        {
            if (_uiRefreshService != null)
            {
                viewModel.IsBusy = true;
                viewModel.StatusBarText = "Refreshing user interface...";

                await _uiRefreshService.RefreshUIAfterConnectionChangeAsync(viewModel);

                viewModel.StatusBarText = "User interface refreshed successfully";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error during manual UI refresh");
            viewModel.StatusBarText = "Error refreshing user interface";
            // The error is logged and the status updated, then rethrown so the caller sees the
            // failure; IsBusy is still reset.
            throw;
        }
        finally
        {
            viewModel.IsBusy = false;
        }
    }
}
