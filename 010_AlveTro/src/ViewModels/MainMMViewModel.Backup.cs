using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Database.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
	// Strategy Restore Methods
	#region Local Strategy Restore
	public async Task RestoreStrategyAsync()
	{
		logger.LogInformation("Starting Strategy Restore Process");

		// Open the unified strategy picker so the user can choose a backup from cloud or local disk
		var pickerVm = DI.Get<RestoreStrategyPickerViewModel>();
		// The Restore button stays disabled until the picker has a selection; the empty execute
		// action does nothing.
		var restoreCommand = new UICommand() { Caption = "Restore", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>(x => { }, x => pickerVm.HasSelection) };
		var cancelCommand = new UICommand() { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
		var result = DialogService_RestoreStrategyPicker.ShowDialog(
			new[] { restoreCommand, cancelCommand },
			"Restore Strategy",
			pickerVm);

		// If they cancelled, stop
		if (result != restoreCommand)
			return;

		string filePath;

		if (pickerVm.IsCloudSelected)
		{
			// Download the selected cloud backup to a local file
			ShowSplashScreenImmediate("Downloading backup from cloud...");
			filePath = await pickerVm.DownloadAndExtractSelectedCloudAsync();
			HideSplashScreen();

			// An empty path from the download means it failed; the splash is already hidden at
			// this point.
			if (string.IsNullOrEmpty(filePath))
			{
				MessageBoxService.ShowMessage(
					"Failed to download the selected cloud backup. Please try again.",
					"Restore Strategy",
					MessageButton.OK,
					MessageIcon.Warning);
				return;
			}
		}
		else
		{
			filePath = pickerVm.SelectedLocalFilePath;
			// The local path can still be empty after Restore; in that case return without a
			// message.
			if (string.IsNullOrEmpty(filePath))
				return;
		}

		// Load the restore file
		var (v3Model, version, error) = await backupService.LoadBackupFileV3Async(filePath!);
		
		if (v3Model != null)
		{
			logger.LogInformation("Loaded strategy backup file: {FilePath}, Format: {Format}", filePath, version);
			// A null result with no exception means the user cancelled inside the restore, which
			// is reported as "Restoration cancelled."
			var (restored, exception) = await RestoreStrategyBackupFileV3(v3Model, version);
			if (restored != null)
			{
				logger.LogInformation("Strategy restore successful - reinitializing application");
				SetSplashScreenState("Reinitializing application with restored settings...");
				// Reinitialize before showing the completion message, so the app already runs on
				// the restored settings.
				await ReinitializeForDatabaseChangeAsync();
				HideSplashScreen();
				ShowStrategyRestoreCompleteMessage(v3Model, restored, $"All settings have been restored as they were on {v3Model.CreateDate:D} at {v3Model.CreateDate:t}.");
			}
			else if (exception != null)
			{
				HideSplashScreen();
				MessageBoxService.ShowMessage(exception.Message, "AlveTro Strategy Restore",
					MessageButton.OK, MessageIcon.Error);
			}
			else
			{
				HideSplashScreen();
				MessageBoxService.ShowMessage("Restoration cancelled.", "AlveTro Strategy Restore",
					MessageButton.OK, MessageIcon.Information);
			}
		}
		else
		{
			// Use the loader's error text when one is given, otherwise a generic format error.
			var resultMessage = !string.IsNullOrEmpty(error) ? $"Restoration Failed - {error}" : "Restoration Failed - Invalid File Format!";
			MessageBoxService.ShowMessage(resultMessage, "AlveTro Strategy Restore",
				MessageButton.OK, MessageIcon.Warning);
		}
	}
	#endregion

	#region Cloud Strategy Backup / Restore
	public async Task BackupStrategyToCloudAsync()
	{
		logger.LogInformation("Starting Strategy Cloud Backup Process");

		await BackupRestore("STRATEGY_BACKUP_CLOUD");
	}

	public async Task RestoreStrategyFromCloudAsync()
	{
		logger.LogInformation("Starting Strategy Cloud Restore Process");

		await BackupRestore("STRATEGY_RESTORE_CLOUD");
	}
	#endregion

	#region Copy Settings From Database

	/// <summary>
	/// Copies settings from another database into the current database.
	/// Opens the settings transfer dialog, then restores the selected settings
	/// from the chosen source to the current database.
	/// </summary>
	[Command]
	public async Task CopySettingsFromDatabaseAsync()
	{
		logger.LogInformation("Starting Copy Settings from Database");

		try
		{
			// Open the settings transfer dialog
			var transferVm = DI.Get<SettingsTransferViewModel>();
			transferVm.Initialize();

			var copyCommand = new UICommand() { Caption = "Copy Settings", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>(x => { }, x => transferVm.CanTransfer) };
			var cancelCommand = new UICommand() { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
			var result = DialogService_SettingsTransfer.ShowDialog(
				new[] { copyCommand, cancelCommand },
				"Copy Settings from Another Database",
				transferVm);

			// If user cancelled or no source model selected, return
			if (result != copyCommand || transferVm.SourceModel == null || transferVm.OptionsViewModel == null)
				return;

			ShowSplashScreenImmediate("Applying settings from source database...");

			// Restore settings from the selected source
			var success = await backupService.RestoreBackupDataModelV2Settings(
				transferVm.SourceModel,
				transferVm.OptionsViewModel.BackupRestoreOptions);

			if (success)
			{
				SetSplashScreenState("Reinitializing application with new settings...");
				await ReinitializeForDatabaseChangeAsync();
				HideSplashScreen();
				MessageBoxService.ShowMessage(
					"Settings have been successfully copied from the source database.\n\nThe application has been reinitialized with the new settings.",
					"Settings Transfer Complete",
					MessageButton.OK,
					MessageIcon.Information);
			}
			else
			{
				HideSplashScreen();
				MessageBoxService.ShowMessage(
					"Settings transfer failed. Please check the log for details.",
					"Settings Transfer Failed",
					MessageButton.OK,
					MessageIcon.Error);
			}
		}
		catch (Exception ex)
		{
			// The splash may be showing from the step before the failure, so hide it before the
			// message.
			HideSplashScreen();
			logger.LogError(ex, "Error during settings transfer");
			MessageBoxService.ShowMessage(
				$"An error occurred during settings transfer:\n\n{ex.Message}",
				"Settings Transfer Error",
				MessageButton.OK,
				MessageIcon.Error);
		}
	}
	#endregion
	
	#region Backup Restore Strategy V3

	public async Task BackupRestore(string parameter)
	{
		// Upper-casing with the invariant culture makes the match case-insensitive regardless of
		// the user's locale. An unknown parameter does nothing.
		switch (parameter.ToUpper(CultureInfo.InvariantCulture))
		{
			case "STRATEGY_BACKUP_LOCAL":
				await Backup_BackupStrategyLocal();
				break;

			case "STRATEGY_RESTORE_LOCAL":
				await RestoreStrategyLocal();
				break;

			case "SUPPORT_UPLOAD":
				await UploadFileToSupportAsync();
				break;

			case "STRATEGY_BACKUP_CLOUD":
			{
				var cloudResult = await backupService.SendStrategyToCloudAsync();

				if (cloudResult.Success)
				{
					// Only the file name is shown; the full path is used to open the folder.
					var fileName = Path.GetFileName(cloudResult.BackupDataToLocalFileResult.FileName);
					var result = MessageBoxService.ShowMessage(
						$"Strategy successfully backed up.\n\n" +
						$"Local File: {fileName}\n" +
						$"Cloud: Saved to AlveTro cloud ({cloudResult.BackupDate:f})" +
						$"\n\nWould you like to open the local directory now?",
						"Strategy Backup Success",
						MessageButton.YesNo,
						MessageIcon.Question
					);

					if (result == MessageResult.Yes)
						ProcessHelper.StartProcess(Path.GetDirectoryName(cloudResult.BackupDataToLocalFileResult.FileName) ?? string.Empty);
				}
				else
				{
					// The local file was written even when the cloud step failed, as the message
					// says.
					var errorDetail = cloudResult.Exception?.Message ?? "Unknown error";
					MessageBoxService.ShowMessage(
						"The cloud backup could not be completed.\n\n"
						+ errorDetail
						+ "\n\nYour strategy was saved locally. Please check your internet connection and try again, or contact support if the problem persists.",
						"Cloud Backup Failed",
						MessageButton.OK,
						MessageIcon.Warning);
				}
				break;
			}

			case "STRATEGY_RESTORE_CLOUD":
				await RestoreStrategyCloud();
				break;
		}
	}

	/// <summary>
	/// Backs up the database to a local file, compresses it and optionally uploads it to the cloud.
	/// Shows progress in the splash screen.
	/// </summary>
	/// <param name="promptForFileName">Whether to prompt for file name and destination.</param>
	/// <param name="promptForCloudUpload">Whether to upload to the cloud when the file name is not prompted for.</param>
	/// <returns>Path to the backed up file, or empty string if cancelled.</returns>
	private async Task<string> BackupDatabaseAsync(bool promptForFileName = true, bool promptForCloudUpload = false)
	{
		var localFilePath = string.Empty;
		var cloudUrl = string.Empty;
		var wasCompressed = false;
		var wasUploaded = false;

		try
		{
			// Get backup file name and cloud upload preference - show options dialog ONLY if requested
			var uploadToCloud = false;
			string backupFileName;

			if (promptForFileName)
			{
				// Always prompt for backup options when promptForFileName is true
				var (fileName, compress, cloud) = await GetDatabaseBackupSettingsAsync(promptForFileName: true);
				backupFileName = fileName;
				uploadToCloud = cloud;
				if (string.IsNullOrEmpty(backupFileName))
					return string.Empty;
			}
			else
			{
				// No prompt needed - get arguments from preferences or defaults
				var (fileName, _, _) = await GetDatabaseBackupSettingsAsync(promptForFileName: false);
				backupFileName = fileName;
				if (string.IsNullOrEmpty(backupFileName))
					return string.Empty;

				// For "Copy to Cloud", always upload regardless of preferences
				if (promptForCloudUpload)
				{
					// Check internet connection BEFORE starting upload
					if (!await apiClientService.InternetConnectionIsAvailableAsync())
					{
						logger.LogWarning("No Internet Connection for Cloud Backup");
						MessageBoxService.Show("There is NO internet connection!", "Internet Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
						return string.Empty;
					}

					// Validate Store Number and Vendor ID BEFORE starting cloud upload
					if (string.IsNullOrEmpty(applicationSettingsService.StoreNumber) || applicationSettingsService.PrimaryVendorId < 0)
					{
						MessageBoxService.Show("Store Number or Vendor ID is not configured", "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
						return string.Empty;
					}

					uploadToCloud = true;
				}
			}

			// Build step list - status window shows Step X of Y
			var totalSteps = 2; // Step 1: Database backup, Step 2: Compression
			if (uploadToCloud) totalSteps++; // Step 3: Upload to cloud (only if uploading)
			var currentStep = 0;

			// Show splash screen IMMEDIATELY after user selections - before database query
			ShowSplashScreen();

			// Step 1: Backup database using IBackupMetadataProvider for metadata
			currentStep++;
			SetSplashScreenState($"Step {currentStep} of {totalSteps}: Backing up database '{connectionStringProvider.ActiveDatabaseName}'...");
			
			var metadata = backupMetadataProvider.CreateMetadata();

			// currentStep is captured by reference, so the callback shows its value at report
			// time, not at creation. Progress<T> created on the UI thread raises its callbacks
			// there.
			var backupProgress = new Progress<double>(percent =>
			{
				SetSplashScreenProgress(percent, 100);
				SetSplashScreenState($"Step {currentStep} of {totalSteps}: Backing up database - {percent:N0}% completed");
			});

			// Provider already includes metadata - pass it to backup options
			var options = new AlveTro.Database.Services.BackupOptions(
				Metadata: metadata
			);

			var backupResult = await sqlBackupService.BackupDatabaseToFileAsync(
				connectionStringProvider.ActiveConnectionString ?? string.Empty,
				backupFileName,
				options,
				backupProgress
			);

			if (!backupResult.Success)
			{
				HideSplashScreen();
				logger.LogError(backupResult.Error, "Database backup failed: {Error}", backupResult.Error?.Message ?? "Unknown error");
				MessageBoxService.Show(
					backupResult.Error?.Message ?? "Unknown error",
					"Backup Error",
					MessageBoxButton.OK,
					MessageBoxImage.Error
				);
				return string.Empty;
			}

			// Both paths start as the raw .bak file and are replaced by the compressed file after
			// step 2.
			localFilePath = backupResult.FilePath;
			var finalFilePath = backupResult.FilePath;

			// Step 2: Compress backup file with metadata injected at compression time
			
			currentStep++;
			SetSplashScreenState($"Step {currentStep} of {totalSteps}: Compressing backup file...");
			SetSplashScreenProgress(0, 100);

			var compressProgress = new Progress<double>(percent =>
			{
				SetSplashScreenProgress(percent, 100);
				SetSplashScreenState($"Step {currentStep} of {totalSteps}: Compressing - {percent:N0}% completed");
			});

		var compressedResult = await backupMetadataProvider.CompressBackupWithMetadataAsync(backupResult.FilePath, metadata, compressProgress);

		// A failed compression aborts the whole operation and returns empty, even though the .bak
		// file was written.
		if (!string.IsNullOrEmpty(compressedResult) && File.Exists(compressedResult))
		{
			finalFilePath = compressedResult;
			localFilePath = compressedResult;
			wasCompressed = true;
		}
		else
		{
			logger.LogError("Compression failed");
			HideSplashScreen();
			MessageBoxService.Show(
				"Compression failed.",
				"Compression Error",
				MessageBoxButton.OK,
				MessageBoxImage.Error
			);
			return string.Empty;
		}

			// Step 3: Cloud upload (skip if not requested)
			if (uploadToCloud)
			{
				currentStep++;
				SetSplashScreenState($"Step {currentStep} of {totalSteps}: Uploading to cloud...");
				SetSplashScreenProgress(0, 100);

				// Register the blob service as a busy source for the upload duration.
				busyDebouncer.AddSourceListener("AzureBlobService");

				var (uploadSuccess, uploadUrl) = await backupWorkflowService.UploadBackupToCloudAsync(
					finalFilePath,
					metadata,
					status =>
					{
						SetSplashScreenState(status);
						// Each status message resets the bar to 0, because the callback carries
						// text only, not a percentage.
						SetSplashScreenProgress(0, 100);
					},
					folder: "databasebackups",
					maxRetries: 3
				);

				// A failed upload does not abort. The summary gets cloudUploadRequested with
				// wasUploaded false and reports that the upload was missed.
				if (uploadSuccess)
				{
					wasUploaded = true;
					cloudUrl = uploadUrl;
				}
			}

			// Close splash screen and show completion dialog with cloud URL if uploaded
			HideSplashScreen();
			ShowBackupCompleteSummary(localFilePath, cloudUrl, wasCompressed, wasUploaded, cloudUploadRequested: uploadToCloud);

			// Return the compressed file path; the compression check above guarantees it exists.
			return finalFilePath;
		}
		catch (Exception ex)
		{
			HideSplashScreen();
			logger.LogError(ex, "Error Creating Database Backup");
			MessageBoxService.ShowMessage(ex.Message, "Backup Error", MessageButton.OK, MessageIcon.Warning);
			return string.Empty;
		}
	}

	/// <summary>
	/// Shows the backup complete summary dialog via the DI-registered UI service.
	/// </summary>
	private void ShowBackupCompleteSummary(string localFilePath, string cloudUrl, bool wasCompressed, bool wasUploaded, bool cloudUploadRequested)
	{
		try
		{
			var containerName = backupWorkflowService.GetCloudContainerName();

			var summaryVm = DI.Get<BackupCompleteSummaryViewModel>();
			summaryVm.Initialize(localFilePath, cloudUrl, wasCompressed, wasUploaded, containerName, cloudUploadRequested);
			summaryVm.SetParentViewModel(this);

			var closeCommand = new UICommand { Caption = "Close", IsCancel = true, IsDefault = false };

			DialogService_BackupCompleteSummary.ShowDialog(
				new[] { closeCommand },
				"Backup Complete",
				summaryVm
			);

			// Bring the main window forward again after the modal dialog closes.
			BringWindowToFront();
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error showing backup summary");
			// Fallback to simple message
			var failedUploadWarning = cloudUploadRequested && !wasUploaded
				? "\n\nThe backup was NOT uploaded to the cloud. Check the internet connection, then run the backup again to upload it."
				: string.Empty;
			MessageBoxService.ShowMessage(
				$"Backup completed successfully!\n\nLocal file: {localFilePath}"
				+ (wasUploaded ? $"\n\nCloud URL: {cloudUrl}" : string.Empty)
				+ failedUploadWarning,
				"Backup Complete",
				MessageButton.OK,
				cloudUploadRequested && !wasUploaded ? MessageIcon.Warning : MessageIcon.Information
			);
		}
	}

	private async Task Backup_BackupStrategyLocal()
	{
		// Load the backup inventory so the user can choose what goes into the V3 backup
		ShowSplashScreenImmediate("Loading backup inventory...");
		var backupOptionsVm = DI.Get<BackupRestoreStrategyOptionsViewModel>();
		var inventoryService = DI.Get<IBackupInventoryService>();
		await backupOptionsVm.InitializeV3ForBackupAsync(
			inventoryService,
			applicationSettingsService.PrimaryVendorType,
			databaseService.UseStoreGrouping);
		// With no stored preference, cloud upload starts switched on.
		backupOptionsVm.UploadToCloud = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.StrategyBackupUploadToCloud, true);
		HideSplashScreen();

		// The Backup button stays disabled until the options dialog reports a selection. The empty
		// execute action does nothing; the dialog result is checked below.
		var okCommand = new UICommand() { Caption = "Backup", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>(x => { }, x => backupOptionsVm.HasSomethingSelected) };
		var cancelCommand = new UICommand() { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
		var result = DialogService_BackupRestoreOptions.ShowDialog(
			new[] { okCommand, cancelCommand },
			"Select Backup Options",
			backupOptionsVm);
		if (result != okCommand)
			return;

		// Remember the cloud upload choice for the next backup
		var uploadToCloud = backupOptionsVm.UploadToCloud;
		// The choice is saved before the backup runs, so it is remembered even if the backup or
		// upload then fails.
		await applicationSettingsService.SetValueAsync<bool>(ApplicationSettingKey.StrategyBackupUploadToCloud, uploadToCloud);

		var backupRestoreOptions = backupOptionsVm.BackupRestoreOptions;

		// Show splash screen for backup operation
		ShowSplashScreenImmediate("Backing up strategy and settings...");

		var backup = await backupService.BackupDataToFileV3Async(backupRestoreOptions);

		var cloudUploaded = false;
		var cloudAlreadyCurrent = false;
		var cloudError = string.Empty;

		// Upload only when the local backup succeeded and the user asked for cloud. Both operands
		// are plain bools, so the single & gives the same result as &&.
		if (backup.Success & uploadToCloud)
		{
			// Skip the upload when the cloud already holds identical content
			var contentHash = ComputeFileSha256(backup.FileName);
			// Skip the upload when this hash matches the hash saved after the last successful
			// upload. Convert.ToHexString always yields uppercase hex, so an ordinal comparison is
			// enough. The hash covers backup.FileName, not the .zip that is uploaded.
			if (string.Equals(contentHash, applicationSettingsService.GetAutoStrategyBackupLastCloudUploadHash(), StringComparison.Ordinal))
			{
				// cloudUploaded is also set, so the success message takes the "already current"
				// branch instead of reporting a failure.
				cloudAlreadyCurrent = true;
				cloudUploaded = true;
				logger.LogInformation("Strategy cloud upload skipped — content identical to the last cloud backup.");
			}
			else
			{
				SetSplashScreenState("Uploading strategy backup to the cloud...");
				// The upload expects the compressed copy next to the backup, with the same name
				// and a .zip extension. If it is missing, no upload is tried.
				var zipFilePath = Path.ChangeExtension(backup.FileName, ".zip");
				if (File.Exists(zipFilePath))
				{
					busyDebouncer.AddSourceListener("AzureBlobService");
					var upload = await backupWorkflowService.UploadStrategyBackupToCloudAsync(zipFilePath, status =>
					{
						SetSplashScreenState(status);
					});
					cloudUploaded = upload.Item1;
					if (cloudUploaded)
					{
						// The hash is stored only after a successful upload. After a failed upload
						// the next backup compares against the older hash and tries again.
						applicationSettingsService.SetAutoStrategyBackupLastCloudUploadHash(contentHash);
						applicationSettingsService.SetAutoStrategyBackupLastCloudUploadAt(DateTime.UtcNow);
					}
					else
					{
						// cloudError is placed in the "Cloud upload FAILED" text shown below, so
						// it is written as a sentence fragment.
						cloudError = "the upload to cloud storage did not succeed";
					}
				}
				else
				{
					cloudError = "the compressed backup file was not found";
					logger.LogWarning("Strategy cloud upload skipped — zip not found at {Zip}", zipFilePath);
				}
			}
		}

		HideSplashScreen();

		if (backup.Success)
		{
			var cloudMessage = uploadToCloud
				? cloudUploaded
					? cloudAlreadyCurrent
						? "\n\nThe cloud already has this exact backup — no duplicate was uploaded."
						: "\n\nAlso uploaded to the AlveTro cloud."
					: $"\n\nCloud upload FAILED: {cloudError}\nThe local backup was saved."
				: string.Empty;
			var resultMessage = $"Strategy successfully backed up to:\n{backup.FileName}{cloudMessage}\n\nWould you like to open that Directory now?";
			var openResult = MessageBoxService.ShowMessage(resultMessage, "Strategy Backup Success",
				MessageButton.YesNo, MessageIcon.Question);
			if (openResult == MessageResult.Yes)
				ProcessHelper.StartProcess(Path.GetDirectoryName(backup.FileName) ?? string.Empty);
		}
		else
		{
			var errorMessage = backup.Exception?.Message ?? "Unknown error";
			logger.LogError(backup.Exception, "Strategy backup failed: {Error}", errorMessage);
			MessageBoxService.ShowMessage($"Strategy backup failed: {errorMessage}", "Backup Error",
				MessageButton.OK, MessageIcon.Error);
		}
	}

	private static string ComputeFileSha256(string filePath)
	{
		using var stream = File.OpenRead(filePath);
		// SHA-256 gives 32 bytes, so this is always a 64-character uppercase hex string.
		return Convert.ToHexString(SHA256.HashData(stream));
	}
	#endregion

	// Database Backup and Restore

	/// <summary>
	/// Shows a dialog to select the backup file name and location using BackupDatabaseOptionsView.
	/// Contains "Backup" and "Cancel" buttons.
	/// </summary>
	private async Task<(string filePath, bool compressBackup, bool uploadToCloud)> GetDatabaseBackupSettingsAsync(bool promptForFileName = true)
	{
		var targetDirectory = globalFileConfigService.BackupDirectory;
		
		var officialBackupDatabaseName = backupWorkflowService.OfficialBackupDatabaseName();
		
		// With no official name, the name is vendor short name + store number + local timestamp +
		// ".bak". Spaces become underscores, e.g. "X Y" and store "7" give "X_Y7_<timestamp>.bak".
		// The "__" replacement is a single pass, so "___" becomes "__", not "_".
		var fileName = string.IsNullOrEmpty(officialBackupDatabaseName)
			? $"{applicationSettingsService.PrimaryVendorNameShort}{applicationSettingsService.StoreNumber}_{DateTime.Now:yyyy-MM-dd_HHmmss}.bak".Replace(" ", "_").Replace("__", "_")
			: officialBackupDatabaseName;

		var filePath = Path.Combine(targetDirectory, fileName);

		var folderPath = Path.GetDirectoryName(filePath);

		// Check if we can skip the dialog entirely - "Copy to Cloud" with valid existing directory
		if (!promptForFileName && Directory.Exists(folderPath))
		{
			// Skip options dialog and directly return the default backup path
			return (filePath, false, false);
		}

		// Show options dialog for normal backup operation or when directory is invalid
		var backupOptionsViewModel = DI.Get<BackupDatabaseOptionsViewModel>();
		// If the combined path has no directory part, fall back to the configured backup folder.
		await backupOptionsViewModel.InitializeAsync(fileName, folderPath ?? globalFileConfigService.BackupDirectory);

		var okCommand = new UICommand() { Caption = "Backup", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>(x => { }, x => backupOptionsViewModel.IsValid) };
		var cancelCommand = new UICommand() { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
		var result = DialogService_BackupDatabaseOptionsView.ShowDialog(
			new[] { okCommand, cancelCommand },
			"Database Backup Options",
			backupOptionsViewModel);

		if (result == okCommand)
		{
			// Cloud upload ALWAYS requires compression (zip file) to keep system simple, predictable, and reliable
			if (backupOptionsViewModel.UploadToCloud && !backupOptionsViewModel.CompressBackup)
			{
				backupOptionsViewModel.CompressBackup = true;
			}

			// Save user preferences for future backups
			await backupOptionsViewModel.SavePreferencesAsync();
			// The compress flag is true whenever cloud is chosen, even if the view model was not
			// updated.
			return (backupOptionsViewModel.FullBackupPath, backupOptionsViewModel.CompressBackup || backupOptionsViewModel.UploadToCloud, backupOptionsViewModel.UploadToCloud);
		}

		// An empty path means cancelled; callers check for this and return.
		return (string.Empty, false, false);
	}
}
