using System.Diagnostics;
using System.IO;
using System.Windows;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using AlveTro.Common.Models;
using AlveTro.Startup.Enums;
using AlveTro.Startup.Services;
using AlveTro.Startup.Views;
using AlveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// The command handlers of the Database Setup dialog: the child screens (create, restore, demo),
/// server selection, support tools, SSMS scripts, updates and issue reporting.
/// </summary>
public partial class DatabaseSetupViewModel
{
    /// <summary>
    /// A File-menu item of a child window that asks for another screen: it stores the target in the
    /// window's Tag and closes the window, which the navigation loop reads after ShowDialog.
    /// </summary>
    private void AddChildNavButton(BarSubItem menu, string content, string glyph, DatabaseScreenNavigation target, Window window)
    {
        var item = new BarButtonItem
        {
            Content = content,
            Glyph = DXImageHelper.GetImageSource(glyph)
        };
        item.ItemClick += (_, _) =>
        {
            window.Tag = target;
            window.Close();
        };
        menu.Items.Add(item);
    }

    /// <summary>
    /// The server box changed: a picked instance or a typed name becomes the selected server, and
    /// its databases are loaded unless they were already loaded for that server.
    /// </summary>
    private async Task OnServerEditValueChangedAsync(EditValueChangedEventArgs e)
    {
        var server = e?.NewValue switch
        {
            SqlServerInstance instance => instance,
            string text when !string.IsNullOrWhiteSpace(text) =>
                AvailableServers.FirstOrDefault(s => string.Equals(s.ServerName, text.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? new SqlServerInstance { ServerName = text.Trim() },
            _ => null
        };
        if (server == null)
        {
            return;
        }

        SelectedServer = server;
        if (string.Equals(_lastLoadedServerName, server.ServerName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastLoadedServerName = server.ServerName;
        await LoadExistingDatabasesAsync();
    }

    private void ExecuteSupportScripts()
    {
        SupportScriptsLauncher.Show(_serviceProvider, HostWindow);
    }

    /// <summary>
    /// Starts the diagnostic tool behind the same support password as the support scripts; once
    /// passed, the tool is told to skip its own check.
    /// </summary>
    private void ExecuteLaunchDiagnostics()
    {
        try
        {
            var owner = HostWindow ?? Application.Current.MainWindow;
            if (!_diagnosticsAuthorized)
            {
                if (!SupportScriptsLauncher.PromptForPassword(owner, out bool cancelled))
                {
                    if (!cancelled)
                    {
                        DXMessageBox.Show(owner, "That support password is not correct.", "AlveTro Diagnostics",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }
                _diagnosticsAuthorized = true;
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlveTroDiagnostics.exe");
            if (!File.Exists(path))
            {
                StatusMessage = "AlveTroDiagnostics.exe not found in the application folder.";
                IsStatusError = true;
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = "--mm-authorized",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error launching Diagnostics tool");
        }
    }

    private async Task ExecuteSubmitIssueAsync(object? parameter)
    {
        try
        {
            await StartupIssueLauncher.ShowAsync(_serviceProvider, parameter as Window ?? HostWindow,
                StoreNumber, StoreName, SelectedVendor?.Name, SelectedVendor?.VendorId ?? 0, ServerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening Submit Issue from the database setup window");
        }
    }

    private async Task ExecuteCheckForUpdatesAsync()
    {
        await LicenseDialogHelper.ShowUpdateDialogAsync(_autoUpdateService, HostWindow);
    }

    /// <summary>
    /// Installs (or upgrades) SQL Server Management Studio with the setup script, showing its
    /// progress, then detects SSMS again.
    /// </summary>
    private async Task ExecuteSsmsScriptAsync(object? parameter, bool upgrade)
    {
        var scriptName = upgrade ? "Upgrade-SSMS.ps1" : "Install-SSMS.ps1";
        try
        {
            var resolver = _serviceProvider.GetRequiredService<ISetupScriptResolver>();
            var scriptPath = await resolver.ResolveAsync(scriptName, "SqlScripts.Powershell", "scripts/" + scriptName, ["LogFile"]);
            if (upgrade)
            {
                // The upgrade runs the installer too, so its copy must be present as well.
                await resolver.ResolveAsync("Install-SSMS.ps1", "SqlScripts.Powershell", "scripts/Install-SSMS.ps1", ["LogFile"]);
            }

            if (string.IsNullOrEmpty(scriptPath))
            {
                StatusMessage = $"The script {scriptName} could not be found.";
                IsStatusError = true;
                return;
            }

            var progress = _serviceProvider.GetRequiredService<ScriptProgressViewModel>();
            progress.Title = upgrade ? "Upgrading SQL Server Management Studio..." : "Installing SQL Server Management Studio...";
            progress.SubTitle = "Downloading Microsoft's installer and running it";

            var window = new ScriptProgressWindow(progress) { Owner = parameter as Window ?? HostWindow };
            window.Show();
            await progress.RunScriptAsync(scriptPath, Array.Empty<string>());

            await DetectSsmsInBackgroundAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Running {Script} failed", scriptName);
            StatusMessage = $"{scriptName} failed: {ex.Message}";
            IsStatusError = true;
        }
    }

    /// <summary>
    /// Opens the guided SQL Server setup; afterwards the local servers are scanned again when
    /// anything changed.
    /// </summary>
    private async Task ExecuteSqlServerSetupAsync(object? parameter)
    {
        try
        {
            var setupVm = _serviceProvider.GetRequiredService<SqlServerSetupViewModel>();
            var setupWindow = new SqlServerSetupWindow(setupVm) { Owner = parameter as Window ?? HostWindow };
            setupWindow.ShowDialog();

            if (setupVm.SqlChanged)
            {
                _sqlServerScanner.InvalidateCache();
                await ExecuteScanLocalAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening guided SQL Server Setup");
        }
    }

    /// <summary>
    /// The create-new screen. Confirming copies the new database's name and store identity here
    /// and closes this dialog with the CreateNew action; otherwise the screen's navigation request
    /// is returned.
    /// </summary>
    private async Task<DatabaseScreenNavigation> ShowCreateNewDatabaseAsync(object? parameter)
    {
        var viewModel = _serviceProvider.GetRequiredService<CreateNewDatabaseViewModel>();
        await viewModel.InitializeAsync(ServerName, UseWindowsAuthentication, UserName, Password, ExistingDatabases.ToList(),
            preStoreNumber: StoreNumber, preStoreName: StoreName, preVendorId: SelectedVendor?.VendorId,
            preRscCode: SelectedRsc?.Code, prePosSystemId: (int?)SelectedPosSystem?.PointOfSaleSystemType);

        var window = new CreateNewDatabaseWindow(viewModel)
        {
            WindowStartupLocation = HostWindow?.IsVisible == true ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true
        };
        if (HostWindow?.IsVisible == true)
        {
            window.Owner = HostWindow;
        }
        window.ShowDialog();

        if (!viewModel.DialogResult)
        {
            return viewModel.NavigationRequest;
        }

        DatabaseName = viewModel.DatabaseName;
        StoreNumber = viewModel.StoreNumber;
        StoreName = viewModel.StoreName;
        SelectedVendor = Vendors.FirstOrDefault(v => v.VendorId == viewModel.SelectedVendor?.VendorId);
        SelectedRsc = _allRscs.FirstOrDefault(r => r.Code == viewModel.SelectedRsc?.Code);
        SelectedPosSystem = PosSystem.FirstOrDefault(p => p.PointOfSaleSystemType == viewModel.SelectedPosSystem?.PointOfSaleSystemType);
        SelectedAction = DatabaseSetupAction.CreateNew;
        DialogResult = true;
        CloseWindow(parameter);
        return DatabaseScreenNavigation.None;
    }

    private Task<DatabaseScreenNavigation> ShowRestoreBackupAsync(object? parameter) => PerformRestoreFromSetupAsync(parameter);

    /// <summary>
    /// The demo screen. A demo database that was set up becomes this dialog's database and closes
    /// it with the DemoMode action; otherwise the window's navigation request is returned.
    /// </summary>
    private Task<DatabaseScreenNavigation> ShowDemoModeAsync(object? parameter)
    {
        var viewModel = _serviceProvider.GetRequiredService<DemoModeViewModel>();
        viewModel.IsStartupMode = true;
        viewModel.OverrideServerName = ServerName;

        var content = new AlveTro.Views.DemoModeView { DataContext = viewModel };
        var window = BuildChildWindow("Use Demo Database", content, 700, 0, DatabaseScreenNavigation.DemoDatabase);
        window.ShowDialog();

        if (!string.IsNullOrEmpty(viewModel.ResultDemoDatabaseName))
        {
            DatabaseName = viewModel.ResultDemoDatabaseName;
            SelectedAction = DatabaseSetupAction.DemoMode;
            DialogResult = true;
            CloseWindow(parameter);
            return Task.FromResult(DatabaseScreenNavigation.None);
        }

        return Task.FromResult(window.Tag is DatabaseScreenNavigation nav ? nav : DatabaseScreenNavigation.None);
    }
}
