/*
 * Opens a modal issue-submission window during startup, before the main window can host it. If the
 * caller passes a store number and a positive vendor id, the context is built from the arguments;
 * otherwise the user is asked for them in a store-identity prompt, and cancelling that prompt ends
 * the call with nothing shown. The resolved context is then handed to a SubmitIssueViewModel in
 * startup mode before the view model is initialized and shown.
 */
using Microsoft.Extensions.DependencyInjection;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Services;
using AlveTro.Startup.Models;
using System;
using System.Linq;
using System.Windows;

namespace AlveTro.Startup.Services;

/// <summary>
/// Opens the Submit Issue window during startup, when issues are most common and the main window
/// is not available. Gathers store and vendor identification either from application state (when a
/// store is already resolved) or from the StartupStoreIdentityWindow prompt otherwise.
/// </summary>
public static class StartupIssueLauncher
{
    public static async Task ShowAsync(IServiceProvider serviceProvider, Window? owner = null,
        string? storeNumber = null, string? storeName = null, string? vendorName = null,
        int vendorId = 0, string? serverName = null, string? errorMessage = null)
    {
        // With no owner given, the currently active window is used; this can still be null when no
        // window is active.
        owner ??= Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

        StartupIssueContext? context;
        // Both values are required to skip the prompt, so the defaults (null store number, vendor
        // id 0) or a whitespace-only store number always lead to the prompt.
        if (string.IsNullOrWhiteSpace(storeNumber) || vendorId <= 0)
        {
            context = PromptForIdentity(serviceProvider, owner!, serverName, errorMessage);
            if (context is null) return;
        }
        else
        {
            context = new StartupIssueContext
            {
                StoreNumber = storeNumber, StoreName = storeName, VendorName = vendorName,
                VendorId = vendorId, ServerName = serverName, ErrorMessage = errorMessage
            };
        }

        // The view model is disposed when ShowAsync returns, which is after the modal window below
        // has closed.
        using var submitVm = serviceProvider.GetRequiredService<AlveTro.ViewModels.SubmitIssueViewModel>();
        // Startup mode and context are set before InitializeAsync so initialization can read them.
        submitVm.IsStartupMode = true;
        submitVm.StartupContext = context;
        await submitVm.InitializeAsync();

        var window = new DevExpress.Xpf.Core.ThemedWindow
        {
            Title = "Submit Issue",
            Content = new AlveTro.Views.SubmitIssueView { DataContext = submitVm },
            Width = 640,
            Height = 740,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = true,
            ResizeMode = ResizeMode.CanResize,
            Owner = owner
        };
        window.ShowDialog();
    }

    private static StartupIssueContext? PromptForIdentity(IServiceProvider serviceProvider, Window owner,
        string? serverName, string? errorMessage)
    {
        var viewModel = serviceProvider.GetRequiredService<ViewModels.StartupStoreIdentityViewModel>();
        var commonDataPath = PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro);
        // Prefills the prompt from the DatabaseConnections.json file in the application's common
        // data folder.
        viewModel.PrefillFromLastDatabase(System.IO.Path.Combine(commonDataPath, "DatabaseConnections.json"));

        var prompt = new Views.StartupStoreIdentityWindow(viewModel) { Owner = owner };
        prompt.ShowDialog();
        // Null tells ShowAsync to stop without opening the submit window.
        return viewModel.Confirmed ? viewModel.BuildContext(serverName, errorMessage) : null;
    }
}
