/*
 * Lists the full release packages stored in a blob container and lets the user install a chosen
 * one, after which the application restarts. When the window loads, WindowLoadedAsync runs
 * LoadPackagesAsync, which fills AvailablePackages newest first. DownloadAndInstall then works on
 * SelectedPackage in order: confirm, download through the auto-update service, mark the
 * pending-update sentinel, then apply and restart. StatusMessage reports each step to the view,
 * and IsLoading is true only while packages are loading.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

using Azure.Storage.Blobs;

using DevExpress.Mvvm;

using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;

using Microsoft.Extensions.Logging;

using Velopack;
using Velopack.Exceptions;

namespace AlveTro.Views.DowngradeApplication;

public class DowngradeApplicationViewModel : ViewModelBase, IDocumentContent, IDisposable
{
    #region Fields

    private readonly IAutoUpdateService _autoUpdateService;
    private readonly ILogger<DowngradeApplicationViewModel> _logger;
    private readonly AzureBlobService _azureBlobService;
    private readonly IApplicationSettingsService _applicationSettingsService;
    private const string containerName = "alvetroautoupdate";

    #endregion Fields

    #region Properties

    public virtual string StatusMessage { get; set; } = string.Empty;

    #endregion Properties

    #region Constructor

    public DowngradeApplicationViewModel(
        ILogger<DowngradeApplicationViewModel> logger,
        IAutoUpdateService autoUpdateService,
        AzureBlobService azureBlobService,
        IApplicationSettingsService applicationSettingsService)
    {
        _autoUpdateService = autoUpdateService;
        _logger = logger;
        _azureBlobService = azureBlobService;
        _applicationSettingsService = applicationSettingsService;
        // The blob service is initialized for the release account here, before LoadPackagesAsync
        // lists anything, so every listing reads release storage.
        _azureBlobService.Initialize(AzureStorageAccountType.Release);
        AvailablePackages = new ObservableCollection<PackageBlobInfo>();
    }
    #endregion Constructor

    #region View Properies

    public virtual ObservableCollection<PackageBlobInfo> AvailablePackages { get; set; }
    public virtual PackageBlobInfo? SelectedPackage { get; set; }
    public virtual bool IsLoading { get; set; } = false;
    /// <summary>
    /// Each PackageBlobInfo is given this value so its IsCurrentVersion can compare it, ignoring
    /// case, with the version parsed from its file name.
    /// </summary>
    public string CurrentVersion => AlveTroVersionSettings.ProgramVersionSemVer;

    #endregion View Properies

    #region Public Methods

    public async Task WindowLoadedAsync()
    {
        await LoadPackagesAsync();
    }

    /// <summary>
    /// Because this is async void, callers cannot await it, so errors reach the user only through
    /// StatusMessage and the log.
    /// </summary>
    public async void DownloadAndInstall()
    {
        // With nothing selected, the method sets a hint and returns before any dialog is shown.
        if (SelectedPackage == null)
        {
            StatusMessage = "Please select a version.";
            return;
        }

        // The dialog blocks until answered; any answer other than Yes returns and leaves
        // StatusMessage unchanged.
        var result = MessageBox.Show(
            $"Are you sure you want to install version {SelectedPackage.Version}?\n\n" +
            $"Current version: {CurrentVersion}\n\n" +
            "The application will restart after installation.",
            "Confirm Version Change",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _logger.LogInformation("Selected package: " + SelectedPackage.Name);
            _logger.LogInformation("Extracted version: '" + SelectedPackage.Version + "'");

            StatusMessage = $"Downloading version {SelectedPackage.Version}...";

            // First, download the specific version
            var downloadResult = await _autoUpdateService.DownloadSpecificVersionAsync(SelectedPackage.Version);

            // A failed download returns before the sentinel is marked, so there is nothing to
            // clear.
            if (!downloadResult.IsSuccess)
            {
                StatusMessage = $"Download failed: {downloadResult.ErrorMessage}";
                _logger.LogError($"Failed to download version {SelectedPackage.Version}: {downloadResult.ErrorMessage}");
                return;
            }

            _logger.LogInformation($"Successfully downloaded version {SelectedPackage.Version}");

            // Arm the pending-update guard before triggering the restart.
            UpdatePendingSentinel.Mark(_applicationSettingsService, SelectedPackage.Version);

            StatusMessage = $"Installing version {SelectedPackage.Version} and restarting...";

            // Apply the downloaded update — this restarts the application with the new version
            var applyResult = _autoUpdateService.ApplyUpdatesAndRestart();

            // A failed apply clears the sentinel that was marked just before, and the status and
            // error are reported. The lines after this check run only if the apply call returns
            // with success.
            if (!applyResult.IsSuccess)
            {
                // Clear the sentinel so the next launch is not treated as a pending update.
                UpdatePendingSentinel.Clear(_applicationSettingsService);

                StatusMessage = $"Installation failed: {applyResult.ErrorMessage}";
                _logger.LogError($"Failed to apply version {SelectedPackage.Version}: {applyResult.ErrorMessage}");
                return;
            }

            // Note: The application should restart automatically at this point
            StatusMessage = "Installation complete. Restarting application...";
            _logger.LogInformation($"Successfully applied version {SelectedPackage.Version}. Restarting...");
        }
        catch (NotInstalledException ex)
        {
            // This narrower catch must come before the general Exception catch. It gives a
            // specific message when the running copy was not installed by the installer.
            _logger.LogWarning(ex, "Application is not installed via Velopack installer");
            StatusMessage = "This feature only works when the application is installed. " +
                "Please install the application using the installer first.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error during install of version {SelectedPackage.Version}");
            StatusMessage = $"An error occurred during installation: {ex.Message}";
        }
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// The finally block resets IsLoading on success or failure. For example,
    /// "AlveTro-1.2.3-full.nupkg" is kept and "AlveTro-1.2.3-delta.nupkg" is dropped, because the
    /// filter matches the "full.nupkg" suffix ignoring case.
    /// </summary>
    private async Task LoadPackagesAsync()
    {
        IsLoading = true;

        try
        {
            StatusMessage = "Connecting to Azure...";

            // Get all blobs from the release container
            var serviceResponse = await _azureBlobService.GetContainerBlobsAsync(
                containerName: containerName,
                prefix: "", // Empty to get all blobs
                permissions: "rl" // Release container
            );

            // Filter for full .nupkg files
            var allBlobs = serviceResponse.ContainerBlobs
                .Where(b => b.Name.EndsWith("full.nupkg", StringComparison.OrdinalIgnoreCase));

            // Get the properties for each blob individually
            var blobInfos = new List<(BlobClient Client, Azure.Storage.Blobs.Models.BlobProperties Properties)>();
            // The listing returns only clients, so properties are fetched one awaited request per
            // blob. Load time therefore grows with the number of full packages.
            foreach (var blobClient in allBlobs)
            {
                var response = await blobClient.GetPropertiesAsync();
                blobInfos.Add((blobClient, response.Value));
            }

            // The list is cleared only after every property request has finished. If any step
            // before this throws, the previous list stays as it was.
            AvailablePackages.Clear();
            // Sorting uses the blob's upload time, newest first, not the version parsed from the
            // name.
            foreach (var (blob, properties) in blobInfos.OrderByDescending(b => b.Properties.LastModified))
            {
                var packageInfo = new PackageBlobInfo
                {
                    Name = blob.Name,
                    Container = containerName,
                    LastModified = properties.LastModified,
                    SizeInBytes = properties.ContentLength,
                    CurrentVersion = CurrentVersion // Pass current version for comparison
                };

                AvailablePackages.Add(packageInfo);
            }

            StatusMessage = $"Select a version to install. Current version: {CurrentVersion}";
        }
        catch (Exception ex)
        {
            // Any failure in listing or property reads ends up here, and the user sees a short
            // message while the details go to the log.
            _logger.LogError(ex, "Failed to load packages from Azure");
            StatusMessage = "Error loading versions.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion Private Methods

    #region IDocumentContent

    public IDocumentOwner? DocumentOwner { get; set; }

    public object Title => "AlveTro Downgrade";

    /// <summary>
    /// OnClose leaves e untouched, so closing this document is never cancelled.
    /// </summary>
    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }

    /// <summary>
    /// Dispose has nothing to release, because the injected services are not disposed here.
    /// </summary>
    public void Dispose()
    {
    }

    #endregion IDocumentContent
}
