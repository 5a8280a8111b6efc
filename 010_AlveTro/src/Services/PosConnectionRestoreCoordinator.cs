using System;
using System.Linq;
using System.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.ViewModels;
using AlveTro.Views;

namespace AlveTro.Services
{
    /// <summary>
    /// Fetches the stored POS credentials from the cloud and lets the user pick one, filtered by
    /// PosSystemType and auth mode. Returns the secret of the selection so the caller can pass it
    /// to its own helper (e.g. SpruceIxvatecConnectionHelper.AddSpruceIxvaTecConnection).
    /// A AlveTro database selection is applied directly instead.
    /// </summary>
    public class PosConnectionRestoreCoordinator : IPosConnectionRestoreCoordinator
    {
        private readonly ILogger<PosConnectionRestoreCoordinator> _logger;
        private readonly IPosCredentialService _posCredentialService;
        private readonly IDatabaseConnectionService _dbConnectionService;

        public PosConnectionRestoreCoordinator(
            ILogger<PosConnectionRestoreCoordinator> logger,
            IPosCredentialService posCredentialService,
            IDatabaseConnectionService dbConnectionService)
        {
            _logger = logger;
            _posCredentialService = posCredentialService;
            _dbConnectionService = dbConnectionService;
        }

        public async System.Threading.Tasks.Task<PosCredentialSecretDto?> PickAndFetchAsync(string posSystemType, string? authMode = null)
        {
            try
            {
                // ListAsync is called with no type filter so the AlveTro database entries
                // come back too; the POS type and auth mode filtering is done below so those
                // entries are never dropped by it.
                var all = await _posCredentialService.ListAsync();  // no filter — get everything

                // Split into the POS connections that match the requested type and auth mode,
                // and the AlveTro database connections, which are always offered.
                var offSite = all
                    .Where(m => !RestorePosConnectionViewModel.IsAlveTroDatabase(m))
                    .Where(m => string.IsNullOrWhiteSpace(posSystemType) ||
                                string.Equals(m.PosSystemType, posSystemType, StringComparison.OrdinalIgnoreCase))
                    .Where(m => string.IsNullOrWhiteSpace(authMode) ||
                                string.Equals(m.AuthMode, authMode, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var alveTroDatabases = all
                    .Where(m => RestorePosConnectionViewModel.IsAlveTroDatabase(m))
                    .ToList();

                // Only when both groups are empty is there nothing to offer; a store with no
                // matching POS connection can still restore its AlveTro database.
                if (offSite.Count == 0 && alveTroDatabases.Count == 0)
                {
                    MessageBox.Show(
                        "There is no stored cloud connection yet.\n\n" +
                        "Cloud connection backup is a new feature (as of July 1, 2026). Once you " +
                        "successfully test a connection, it is saved to the cloud and will appear " +
                        "here for you to restore later — for example after a reinstall or on a new machine.",
                        "Restore Connection",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return null;
                }

                // A [POCOViewModel]: created through ViewModelSource so the On...Changed hooks run.
                var viewModel = DevExpress.Mvvm.POCO.ViewModelSource.Create<RestorePosConnectionViewModel>();
                viewModel.PosConnections = new System.Collections.ObjectModel.ObservableCollection<PosCredentialSummaryDto>(offSite);
                viewModel.MmDatabaseConnections = new System.Collections.ObjectModel.ObservableCollection<PosCredentialSummaryDto>(alveTroDatabases);
                // Open on the AlveTro database tab when there is nothing on the POS tab.
                viewModel.SelectedTabIndex = offSite.Count == 0 ? 1 : 0;

                var window = new RestorePosConnectionWindow(viewModel)
                {
                    Owner = ResolveOwnerWindow()
                };

                var dialogResult = window.ShowDialog();
                // Closing the window without confirming leaves ShowDialog returning false or null,
                // so anything other than true counts as a cancel.
                if (dialogResult != true || viewModel.SelectedConnection == null)
                {
                    return null; // User cancelled
                }

                var selection = viewModel.SelectedConnection;

                // The list holds only summaries; the secret is fetched separately and only for the
                // one entry the user picked.
                var secret = await _posCredentialService.GetSecretAsync(selection.Id);
                if (secret == null)
                {
                    MessageBox.Show(
                        "Could not retrieve the selected connection from the cloud. Please try again.",
                        "Restore Connection",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return null;
                }

                // AlveTro's own database connection is applied directly; return null so
                // the caller doesn't try to do anything with it.
                if (RestorePosConnectionViewModel.IsAlveTroDatabase(selection))
                {
                    ApplyAlveTroDatabase(secret);
                    // Returning null keeps the caller from passing a database secret to its POS
                    // connection helper, so null means cancelled, failed or already applied.
                    return null;
                }

                return secret;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PickAndFetchAsync: failed for {PosSystemType}", posSystemType);
                MessageBox.Show("Could not restore connections: " + ex.Message, "Restore Connection",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Applies a restored AlveTro database connection after the user confirms it:
        /// registers it in the local connection store, makes it the active connection, and
        /// asks the user to restart the application.
        /// </summary>
        private void ApplyAlveTroDatabase(PosCredentialSecretDto secret)
        {
            // Both names are required because the connection is registered and activated by server
            // and database name together.
            if (string.IsNullOrWhiteSpace(secret.ServerName) || string.IsNullOrWhiteSpace(secret.DatabaseName))
            {
                MessageBox.Show(
                    "The saved AlveTro database connection is missing its server or database name and cannot be restored.",
                    "Restore Connection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var switchResult = MessageBox.Show(
                "Restore the AlveTro database connection and switch to it now?\n\n" +
                $"Server: {secret.ServerName}\nDatabase: {secret.DatabaseName}\n\n" +
                "A restart is recommended for the change to fully take effect.",
                "Restore AlveTro Database",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (switchResult != MessageBoxResult.Yes)
            {
                return;
            }

            // Only an AuthMode of "Windows", in any case, selects Windows authentication; any
            // other value, including null, is passed as SQL authentication (1) with the stored
            // username and password.
            var isWindowsAuth = string.Equals(secret.AuthMode, "Windows", StringComparison.OrdinalIgnoreCase);
            var connectionString = _dbConnectionService.BuildConnectionString(
                secret.ServerName,
                secret.DatabaseName,
                isWindowsAuth ? 0 : 1,
                secret.Username,
                secret.Password);

            // The connection has to be added before SetActiveConnection, which looks it up by the
            // same server and database pair.
            _dbConnectionService.AddConnection(secret.ServerName, secret.DatabaseName, connectionString);

            // A false result leaves the restored connection added but not active, and no restart
            // is requested.
            if (!_dbConnectionService.SetActiveConnection(secret.ServerName, secret.DatabaseName))
            {
                MessageBox.Show(
                    "Could not switch to the restored AlveTro database connection.",
                    "Restore Connection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _logger.LogInformation(
                "Restored AlveTro database connection {Server}/{Database} from cloud",
                secret.ServerName, secret.DatabaseName);

            // The active connection is only changed in the store, so the user is asked to restart
            // for it to take effect.
            MessageBox.Show(
                $"AlveTro database connection restored:\n{secret.ServerName} / {secret.DatabaseName}\n\n" +
                "Please restart AlveTro to finish switching to this database.",
                "Restore Connection",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Picks an owner window that actually has a valid HWND. ShowDialog on a window
        /// owned by something whose HWND hasn't been created throws
        /// InvalidOperationException("Must create the window before setting an owner ...").
        /// Prefer the active window (because that's the one the user is interacting with),
        /// else fall back to MainWindow.
        /// </summary>
        private static Window? ResolveOwnerWindow()
        {
            if (Application.Current == null) return null;
            // IsActive picks the window with focus; MainWindow is the fallback when none is
            // active, and may itself be null.
            return Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                   ?? Application.Current.MainWindow;
        }
    }
}
