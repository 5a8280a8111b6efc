/*
 * Shows whether the OLEDB driver is installed and lets the user check it again or install it. Both
 * LoadSettingsAsync and the VerifyOrInstall command ask the driver service for a status, and
 * RefreshStatusAsync copies a status into the three bound properties. The command holds IsBusy for
 * its whole run and reports its results in message boxes. SaveSettingsAsync does nothing, because
 * this tab keeps no settings of its own.
 */
using System;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Services;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// &quot;IxvaTec&quot; option tab body: OLEDB driver status and the
/// &quot;Verify / Install OLEDB Driver&quot; button.
/// </summary>
[POCOViewModel]
public class IxvaTecTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    private readonly ILogger<IxvaTecTabViewModel> _logger;
    private readonly IOleDbDriverService _oleDbDriverService;

    public IxvaTecTabViewModel(ILogger<IxvaTecTabViewModel> logger, IOleDbDriverService oleDbDriverService)
    {
        _logger = logger;
        _oleDbDriverService = oleDbDriverService;
    }

    #region Bindable properties

    /// <summary>
    /// Summary of the OLEDB driver check.
    /// </summary>
    public virtual string DriverStatusText { get; set; } = "Checking the OLEDB driver...";

    /// <summary>Button caption: install vs verify depending on current driver state.</summary>
    public virtual string VerifyOrInstallCaption { get; set; } = "Verify / Install OLEDB Driver";

    public virtual bool DriverInstalled { get; set; }

    #endregion

    /// <inheritdoc />
    public async Task LoadSettingsAsync()
    {
        // The inherited loading flag brackets the refresh. The finally block clears it and resets
        // IsDirty, so a load never leaves the tab marked as changed. This holds even when
        // CheckAsync throws, and that exception is not caught here: it goes to the caller.
        _isLoading = true;
        try
        {
            await RefreshStatusAsync();
        }
        finally
        {
            _isLoading = false;
            IsDirty = false;
        }
    }

    /// <inheritdoc />
    public Task SaveSettingsAsync() => Task.CompletedTask;

    /// <summary>
    /// Maps one CheckAsync result onto the bound properties. For example, Installed = false sets
    /// the caption to "Install OLEDB Driver". The command also calls this after an install, so the
    /// screen shows a fresh check rather than the install outcome.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        var status = await _oleDbDriverService.CheckAsync();
        DriverInstalled = status.Installed;
        DriverStatusText = status.Summary;
        VerifyOrInstallCaption = status.Installed ? "Verify OLEDB Driver" : "Install OLEDB Driver";
    }

    /// <summary>
    /// &quot;Verify / Install OLEDB Driver&quot;: checks the driver and, when
    /// it is missing, installs it via <see cref="IOleDbDriverService.InstallAsync"/>
    /// after confirmation.
    /// </summary>
    [Command]
    public async Task VerifyOrInstallOleDbAsync()
    {
        // Guards against re-entry: a second click during a check or install returns at once. The
        // finally block below clears IsBusy on every path, including the early returns.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var status = await _oleDbDriverService.CheckAsync();
            DriverInstalled = status.Installed;
            DriverStatusText = status.Summary;

            // The driver is already present, so the command only shows the summary and stops.
            if (status.Installed)
            {
                System.Windows.MessageBox.Show(
                    status.Summary + "\n\nNothing to install.",
                    "OLEDB Driver", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // The installer choice follows the process architecture reported by the check. Only
            // its third item is used here, and only as descriptive text in the confirmation
            // prompt.
            var driver = OleDbDriverPolicy.InstallerFor(status.ProcessArchitecture);
            var driverDescription = driver.Item3;
            var answer = System.Windows.MessageBox.Show(
                status.Summary + "\n\nMargin Master will download the " + driverDescription + " Microsoft Access Database Engine from Microsoft and " +
                "install it. Windows will ask for administrator permission.\n\nInstall it now?",
                "Install OLEDB Driver", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // The dialog is Yes/No, so any answer other than Yes ends the command without
            // installing.
            if (answer != System.Windows.MessageBoxResult.Yes) return;

            DriverStatusText = "Installing...";
            // The callback writes each progress string straight into DriverStatusText while the
            // install runs. The re-check that follows then overwrites the text, caption and
            // DriverInstalled with the real state.
            var outcome = await _oleDbDriverService.InstallAsync(s => DriverStatusText = s);
            await RefreshStatusAsync();

            // The icon comes from the outcome: success gives Information, a cancelled install
            // gives Warning, and anything else gives Error.
            System.Windows.MessageBox.Show(
                outcome.Message,
                outcome.Success ? "OLEDB Driver Installed" : "OLEDB Driver",
                System.Windows.MessageBoxButton.OK,
                outcome.Success ? System.Windows.MessageBoxImage.Information :
                outcome.Cancelled ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            // Any exception from the check, the prompts or the install is logged here, shown in
            // the status text and in an error box, and not rethrown.
            _logger.LogError(ex, "Verify / Install OLEDB driver failed");
            DriverStatusText = "Check failed: " + ex.Message;
            System.Windows.MessageBox.Show(
                "The OLEDB driver check failed: " + ex.Message,
                "OLEDB Driver", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }
    public bool CanVerifyOrInstallOleDb() => !IsBusy;

}
