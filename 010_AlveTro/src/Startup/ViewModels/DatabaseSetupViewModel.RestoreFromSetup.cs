/*
 * Restores a backup from the database setup screen by opening a restore dialog, prefilled with
 * this screen's server and login, as a modal child window. After the dialog closes, a successful
 * restore either keeps this window open with a status message or adopts the restored database and
 * closes setup with DialogResult true. Otherwise any navigation value left in the child window's
 * Tag is returned to the caller. Exceptions become an error status and a None result.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using AlveTro.Common.Models;
using AlveTro.Startup.Enums;
using AlveTro.ViewModels;
using AlveTro.Views;

namespace AlveTro.Startup.ViewModels;

public partial class DatabaseSetupViewModel
{
	public async Task<DatabaseScreenNavigation> PerformRestoreFromSetupAsync(object? parameter)
	{
		try
		{
			_logger.LogInformation("User initiated Restore Backup from Database Setup window");

			var restoreVm = _serviceProvider.GetRequiredService<RestoreDatabaseViewModel>();
			// The list holds a single entry built from the current ServerName, so the dialog can
			// only target the server already chosen here, and index 0 below is always that entry.
			restoreVm.SQLServerList = new System.Collections.ObjectModel.ObservableCollection<SqlServer>
			{
				new SqlServer { ServerName = ServerName, FriendlyName = ServerName }
			};
			restoreVm.SelectedSQLServer = restoreVm.SQLServerList[0];
			// With Windows authentication off, the SQL login typed on this screen is passed
			// through as manual credentials; otherwise the restore view model's own defaults stay
			// in place.
			if (!UseWindowsAuthentication)
			{
				restoreVm.UseManualCredentials = true;
				restoreVm.ManualUsername = UserName;
				restoreVm.ManualPassword = Password;
			}
			// When restoring from the login screen this database becomes the new target, so
			// pre-check "Set as Active Database" - restoring a database you aren't
			// going to connect to makes no sense here.
			restoreVm.SetAsActiveDatabase = true;

			var restoreView = new RestoreDatabaseView { DataContext = restoreVm };
			var childWindow = BuildChildWindow("Restore Database", restoreView, 1240, 960, DatabaseScreenNavigation.RestoreBackup);
			restoreVm.HostWindow = childWindow;
			// ShowDialog blocks until the child window closes, so every check below reads state
			// the dialog left on restoreVm.
			childWindow.ShowDialog();

			if (restoreVm.RestoreSuccessful && !string.IsNullOrEmpty(restoreVm.RestoredDatabaseName))
			{
				_logger.LogInformation("Database restored successfully: {DatabaseName}", restoreVm.RestoredDatabaseName);
				// The user can clear the pre-checked option inside the dialog, so it is read again
				// here rather than assumed true.
				if (!restoreVm.SetAsActiveDatabase)
				{
					// Restored but deliberately not connected - stay on this window.
					StatusMessage = $"Restored '{restoreVm.RestoredDatabaseName}'. It was not set as the active database.";
					IsStatusError = false;
					return DatabaseScreenNavigation.None;
				}
				DatabaseName = restoreVm.RestoredDatabaseName;
				SelectedAction = DatabaseSetupAction.RestoreBackup;
				// Setting DialogResult and closing hands the restored database back as the setup
				// outcome; None is returned because no further screen change is needed.
				DialogResult = true;
				CloseWindow(parameter);
				return DatabaseScreenNavigation.None;
			}

			// The type pattern turns a null or differently typed Tag into None.
			return childWindow.Tag is DatabaseScreenNavigation nav ? nav : DatabaseScreenNavigation.None;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error during restore backup from setup window");
			StatusMessage = $"Restore failed: {ex.Message}";
			IsStatusError = true;
			return DatabaseScreenNavigation.None;
		}
	}
}
