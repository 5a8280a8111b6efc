/*
 * Opens the main view model's modal dialogs and runs database maintenance. Each dialog method
 * resolves a view model, links it to this parent, and shows it through its own dialog service,
 * bringing the main window to the front before and after. It then reacts to a flag on the view
 * model or to the returned UICommand, for example by reloading columns, rebuilding selection boxes
 * or refreshing data. The small prompt methods return the user's answer by comparing the returned
 * command to the confirm command they built. The optimize and maintenance methods drive database
 * helpers step by step behind a splash screen and log failures.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.ClassLibraries.ExcelImporter;
using AlveTro.ClassLibraries.ExcelImporter.ViewModels;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.Diagnostics;
using AlveTro.Extensions;
using AlveTro.Ftp;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{

	/// <summary>
	/// Runs a fixed sequence of optimization steps and collects a text summary that is shown once
	/// at the end. Any exception stops the remaining steps, hides the splash and shows the error
	/// message instead of the summary. Space reports taken before and after the work let the
	/// summary show how much space was freed.
	/// </summary>
	public async Task OptimizeDatabaseIndexesAsync()
	{
		try
		{
			var mainTableNames = databaseService.MainTableNameList(true);
			// With no main tables there is nothing to index, so the method returns before any
			// database work or splash screen.
			if (mainTableNames.Count == 0)
			{
				MessageBoxService.ShowMessage("No main tables found. Run a data sync or import first.", "Optimize Database", 
					MessageButton.OK, MessageIcon.Information);
				return;
			}

			var summary = new StringBuilder();

			// Full structural optimization, delegated to the database cleanup service,
			// which decides whether a shrink is allowed on the current platform.
			var cleanupService = DI.Get<IDatabaseCleanupService>();

			// May be null; then no before line is written and the freed-space comparison at the
			// end is skipped.
			var spaceBefore = await cleanupService.GetDatabaseSpaceReportAsync();
			if (spaceBefore != null)
				summary.AppendLine($"Database before: {spaceBefore.TotalMB:N2} MB ({spaceBefore.PercentUnused:N1}% unused)");

			await cleanupService.OptimizeDatabaseIfNeededAsync();
			// ShrinkAllowed is read after the optimize call and only chooses the wording; the
			// false branch gives Azure SQL as the reason.
			summary.AppendLine(cleanupService.ShrinkAllowed
				? "Rebuilt fragmented indexes, updated statistics, and reclaimed space."
				: "Rebuilt fragmented indexes and updated statistics (shrink skipped: Azure SQL).");

			// Query-store maintenance and seeding of critical indexes.
			ShowSplashScreen();

			SetSplashScreenState("Configuring Query Store...");
			if (await queryStoreDiagnosticsService.EnsureQueryStoreEnabledAsync())
				summary.AppendLine("Query Store enabled.");

			SetSplashScreenState("Checking Query Store capacity...");
			await queryStoreDiagnosticsService.PurgeStaleDataAsync();

			SetSplashScreenState("Seeding critical indexes...");
			// The platform flag for seeding comes from the point-of-sale system type setting, not
			// from the cleanup service.
			var isAzureSql = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.AzureSQL;
			await queryStoreDiagnosticsService.SeedCriticalIndexesAsync(mainTableNames, isAzureSql);
			summary.AppendLine("Seeded critical indexes.");

			// Managed indexes are rebuilt fresh too.
			SetSplashScreenState("Rebuilding managed indexes...");
			await queryStoreDiagnosticsService.RebuildAllManagedIndexesAsync();
			// The count comes from a fresh query after the rebuild, so it reports how many managed
			// indexes exist now, not how many rebuilds succeeded.
			var managedIndexes = await queryStoreDiagnosticsService.GetManagedIndexesAsync();
			summary.AppendLine($"Rebuilt {managedIndexes.Count} managed index(es).");

			// Auto-create high-impact missing-index recommendations from DMVs.
			// Threshold-gated so this is a no-op when the database has no significant missing-index recommendations.
			if (databaseService.UseSingleMainTable)
			{
				summary.AppendLine("Skipped DMV index auto-creation (the single main table uses a curated index set).");
			}
			else
			{
				// The threshold comes from settings and is also shown in the splash text; a
				// returned count of zero or less is reported as no new indexes.
				var impactThreshold = applicationSettingsService.GetAutoIndexImpactThreshold();

				SetSplashScreenState($"Checking for high-impact index recommendations (threshold: {impactThreshold:N0})...");
				var indexesCreated = await queryStoreDiagnosticsService.AutoCreateHighImpactIndexesAsync(impactThreshold);
				if (indexesCreated > 0)
					summary.AppendLine($"Auto-created {indexesCreated} new index(es) from DMV recommendations.");
				else
					summary.AppendLine("No new high-impact indexes found.");
			}

			// Check for stale indexes from selection box changes
			if (activeSelectionBoxFieldNames.Count > 0)
			{
				SetSplashScreenState("Detecting stale indexes...");
				// Detection runs only when selection boxes are active, because it checks those
				// field names against the main tables; found indexes are only counted in the
				// summary, not removed.
				var staleIndexes = await queryStoreDiagnosticsService.DetectStaleIndexesAsync(
					activeSelectionBoxFieldNames, mainTableNames);
				if (staleIndexes.Count > 0)
				{
					summary.AppendLine($"\nWarning: {staleIndexes.Count} stale index(es) detected. Open Missing Index Recommendations to review.");
				}
			}

			var spaceAfter = await cleanupService.GetDatabaseSpaceReportAsync();
			if (spaceBefore != null && spaceAfter != null)
			{
				// Difference in total size, e.g. 1,250.00 MB before and 1,100.50 MB after gives
				// 149.50 MB freed; a zero or negative difference prints no freed line, but the
				// after size is still printed.
				var reclaimed = spaceBefore.TotalMB - spaceAfter.TotalMB;
				if (reclaimed > 0)
					summary.AppendLine($"\nFreed {reclaimed:N2} MB of space.");
				summary.AppendLine($"Database after: {spaceAfter.TotalMB:N2} MB ({spaceAfter.PercentUnused:N1}% unused)");
			}

			// The splash is hidden before the message box so it does not stay over the summary.
			HideSplashScreen();

			MessageBoxService.ShowMessage(summary.ToString(), "Optimize Database", MessageButton.OK, MessageIcon.Information);
		}
		catch (Exception ex)
		{
			HideSplashScreen();
			logger.LogError(ex, "Error during database optimization");
			MessageBoxService.ShowMessage("Error: " + ex.Message, "Optimize Database", MessageButton.OK, MessageIcon.Error);
		}
	}

	/// <summary>
	/// Does nothing unless DoButtonsWork is true. Columns are first sorted by VisibleIndex so the
	/// editor lists them in on-screen order. After the dialog closes, only a saved view triggers
	/// reloading the columns through the view manager and refreshing the future price set-to
	/// levels.
	/// </summary>
	public async Task EditColumns()
	{
		try
		{
			await Task.Delay(0);
			if (DoButtonsWork)
			{
				viewManagerViewModel.CurrentColumnView.Columns = viewManagerViewModel.CurrentColumnView.Columns
					.OrderBy(x => x.VisibleIndex)
					.ToList();

				var viewModel = DI.Get<EditColumnsViewModel>();
				viewModel.SetParentViewModel(this);

				BringWindowToFront();
				DialogService_EditColumnsView.ShowDialog(new UICommand[] { }, "Edit Columns", "Dialog", viewModel);
				BringWindowToFront();

				if (viewModel.ViewSaved)
				{
					await LoadColumnUsingViewManagerAsync();
					RefreshFuturePriceSetToLevels();
				}
			}
		}
		catch (Exception exception)
		{
			logger.LogError(exception, exception.Message);
		}
		finally
		{
			BringWindowToFront();
		}
	}

	/// <summary>
	/// Runs only when DoButtonsWork is true; if the editor reports changes, the selection boxes are
	/// rebuilt and then the future price set-to levels are refreshed.
	/// </summary>
	public async Task EditSelectionBoxes()
	{
		try
		{
			if (DoButtonsWork)
			{
				var tempVm = DI.Get<EditSelectionBoxesViewModel>(); // Ensures the object is primed before creating a new instance
				// The instance shown is resolved by type and key through DISource.Resolver; a null
				// result would fail at SetParentViewModel and be logged by the catch.
				var viewModel = DISource.Resolver.Invoke(typeof(EditSelectionBoxesViewModel), null, "EditSelectionBoxesViewModel") as EditSelectionBoxesViewModel;
				viewModel.SetParentViewModel(this);

				BringWindowToFront();
				DialogService_EditSelectionBoxesView.ShowDialog(new UICommand[] { }, "Edit Selection Boxes", "Dialog", viewModel);
				BringWindowToFront();

				if (viewModel.ChangesMade)
				{
					await BuildSelectionBoxesAsync();
					RefreshFuturePriceSetToLevels();
				}
			}
		}
		catch (Exception exception)
		{
			logger.LogError(exception, exception.Message);
		}
		finally
		{
			BringWindowToFront();
		}
	}

	/// <summary>
	/// Shows the sort editor with Cancel and Use Sort. Use Sort is never disabled, because its
	/// CanExecute always returns true. Only Use Sort snapshots, saves and refreshes; Cancel leaves
	/// the saved sequence as it was. Exceptions raised before the dialog closes are not caught
	/// here.
	/// </summary>
	public async Task EditSortSequence()
	{
		var vm = SortSequenceViewModel; // Get something already loaded so we don't need to wait

		// Set-up comparison values for easier checking for manual changes by user, snapshot a copy
		SortSequence.CopyForComparison(vm.ActiveSortSequence);

		var useSortUiCommand = new UICommand { Caption = "Use Sort", IsCancel = false, IsDefault = true, Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(
			x => { }, x => true) };

		var cancelUiCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };

		vm.SetParentViewModel(this);
		// The field list is rebuilt from the current main table columns and their visibility each
		// time, so the editor reflects column changes made since it was last opened.
		vm.RefreshFieldList(MainTableColumns.Select(c => (c.FieldName, c.Visible)));

		BringWindowToFront();
		var dialogWindow = DialogService_EditSortSequenceView.ShowDialog(new UICommand[] { cancelUiCommand, useSortUiCommand }, "Edit Sort Sequence", "Dialog", vm);
		BringWindowToFront();

		// ShowDialog returns the UICommand that closed the dialog, so a reference comparison with
		// the local instance identifies the user's choice.
		if (dialogWindow == useSortUiCommand)
		{
			try
			{
				// Deep copy to comparison values before saving current sequence
				SortSequence.CopyForComparison(vm.ActiveSortSequence);
				vm.SaveCurrentSortSequence(nameof(ViewSettingsFileType.ActiveSortSequence), "ActiveSort");
				// With no rows loaded the sort is still saved, but no data refresh runs.
				if (MainTableList is not null && MainTableList.Count > 0)
					await RefreshDataAsync();
			}
			catch (Exception ex)
			{
				ShowNotification("Sort Sequence Exception", ex.Message);
				// Hides any splash screen left open if the save or refresh failed part way.
				HideSplashScreen();
			}
		}
	}

	/// <summary>
	/// Opens the Excel import mapper. The closing handler is attached only while the dialog is open
	/// and is detached as soon as ShowDialog returns. There is no catch, so exceptions reach the
	/// caller; the finally only restores focus.
	/// </summary>
	public void ExcelImportMaker()
	{
		try
		{
			var viewModel = DI.Get<ExcelImportMapMainViewModel>();
			viewModel.OnWindowClosing += Vm_OnWindowClosing;
			viewModel.SetParentViewModel(this);

			BringWindowToFront();
			DialogService_ExcelImporterMainView.ShowDialog(null, "Excel Custom Import Mapper", "Dialog", viewModel);
			viewModel.OnWindowClosing -= Vm_OnWindowClosing;
			BringWindowToFront();
		}
		finally
		{
			BringWindowToFront();
		}
	}

	public async Task FtpFilesExport()
	{
		// Demo mode blocks the export before any view model is resolved.
		if (IsDemoMode)
		{
			ShowDemoModeRestrictionMessage("FTP Export");
			return;
		}

		try
		{
			var viewModel = DI.Get<FTPExportViewModel>();
			viewModel.SetParentViewModel(this);

			BringWindowToFront();
			DialogService_FTPExportView.ShowDialog(null, "AlveTro - FTP Export", "Dialog", viewModel);
			BringWindowToFront();
		}
		catch (Exception exception)
		{
			logger.LogError(exception, exception.Message);
		}
		finally
		{
			BringWindowToFront();
		}
	}

	/// <summary>
	/// Blocked in demo mode like the export, but here the import view model is not linked to this
	/// parent.
	/// </summary>
	public void FtpFilesImport()
	{
		if (IsDemoMode)
		{
			ShowDemoModeRestrictionMessage("FTP Import");
			return;
		}

		try
		{
			var viewModel = DI.Get<FTPImportViewModel>();

			BringWindowToFront();
			DialogService_FTPImportView.ShowDialog(null, "AlveTro - FTP Import", "Dialog", viewModel);
			BringWindowToFront();
		}
		catch (Exception exception)
		{
			logger.LogError(exception, exception.Message);
		}
		finally
		{
			BringWindowToFront();
		}
	}

	/// <summary>
	/// Returns true only when Authorize closes the dialog and the typed password matches, ignoring
	/// case, either specialPassword or, when that is null or empty, the admin password from
	/// settings. Authorize stays disabled while the password is empty; Cancel or closing the window
	/// returns false.
	/// </summary>
	public bool GetAuthorization(string specialPassword = "")
	{
		try
		{
			var dataModel = AuthorizationViewModel.Create();

			var useAuthorizeUiCommand = new UICommand { Caption = "Authorize", IsCancel = false, IsDefault = true, Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(
				x => { }, x => !string.IsNullOrEmpty(dataModel.Password)) };

			var cancelUiCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };

			dataModel.SetParentViewModel(this);
			BringWindowToFront();
			var dialogWindow = DialogService_Authorization.ShowDialog(new UICommand[] { useAuthorizeUiCommand, cancelUiCommand }, "Enter Authorization", "Dialog", dataModel);
			BringWindowToFront();

			if (dialogWindow == useAuthorizeUiCommand)
			{
				if (String.IsNullOrEmpty(specialPassword))
					return dataModel.Password.Equals(applicationSettingsService.AdminPassword, StringComparison.OrdinalIgnoreCase);
				else
					return dataModel.Password.Equals(specialPassword, StringComparison.OrdinalIgnoreCase);
			}

			return false;
		}
		finally
		{
			BringWindowToFront();
		}
	}

	public bool GetEffectiveDate(out DateTime effectiveDate)
	{
		try
		{
			var dataModel = EffectiveDateViewModel.Create();

			// Set Date is enabled only for today or a later day, comparing date parts only, so a
			// time earlier today still counts as today.
			var useEffectiveDateCommand = new UICommand { Caption = "Set Date", IsCancel = false, IsDefault = true, Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(
				x => { }, x => dataModel.EffectiveDate.Date >= DateTime.Now.Date) };

			var cancelUiCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };

			dataModel.SetParentViewModel(this);
			BringWindowToFront();
			var dialogWindow = DialogService_EffectiveDate.ShowDialog(new UICommand[] { useEffectiveDateCommand, cancelUiCommand }, "Select Effective Date", "Dialog", dataModel);
			BringWindowToFront();
			// Assigned on every normal return, including cancel, so callers should check the
			// returned bool before using the date.
			effectiveDate = dataModel.EffectiveDate;

			if (dialogWindow == useEffectiveDateCommand)
				return true;

			return false;
		}
		finally
		{
			BringWindowToFront();
		}
	}

	/// <summary>
	/// User returns requested information, string.Empty is null return, no data collected
	/// </summary>
	/// <param name="textLabel"></param>
	/// <param name="maskType"></param>
	/// <param name="mask"></param>
	/// <param name="initialValue"></param>
	/// <param name="nullText"></param>
	/// <returns></returns>
	public string GetInputText(string textLabel, string maskType = "", string mask = "", string initialValue = "", string nullText = "", string instructionText = "")
	{
		try
		{
			var dataModel = GetInputViewModel.Create(textLabel, maskType, mask, initialValue, nullText, instructionText);

			// Enter stays disabled until a value is typed, so a confirmed result is never empty,
			// and string.Empty on return always means the dialog was cancelled or closed.
			var useInputCommand = new UICommand
			{
				Caption = "Enter",
				IsCancel = false,
				IsDefault = true,
				Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(
					x => { }, x => !string.IsNullOrEmpty(dataModel.Value))
			};

			var cancelUiCommand = new UICommand
			{
				Id = MessageBoxResult.Cancel,
				Caption = "Cancel",
				IsCancel = true,
				IsDefault = false
			};

			dataModel.SetParentViewModel(this);
			BringWindowToFront();
			// The dialog title is the label with an "Input: " prefix.
			var dialogWindow = DialogService_GetInputView.ShowDialog(new UICommand[] { useInputCommand, cancelUiCommand }, "Input: " + textLabel, "Dialog", dataModel);
			BringWindowToFront();

			if (dialogWindow == useInputCommand)
				return dataModel.Value;

			return string.Empty;
		}
		finally
		{
			BringWindowToFront();
		}
	}

	/// <summary>
	/// Initializes the mailbox manager behind the splash before showing it. When the manager
	/// reports processed files, steps for the main data table and the selection boxes are queued
	/// and the post-populate pipeline runs.
	/// </summary>
	public async Task DRAVEZAMailboxManagerView()
	{
		try
		{
			ShowSplashScreen();
			SetSplashScreenState("Loading DRAVEZA Mailbox Manager");

			var viewModel = DI.Get<DRAVEZAMailboxManagerViewModel>();
			viewModel.SetParentViewModel(this);
			await viewModel.InitializeAsync();

			HideSplashScreen();
			BringWindowToFront();

			DialogService_DRAVEZAMailboxManagerView.ShowDialog(
				Array.Empty<UICommand>(),
				"DRAVEZA Mailbox Manager",
				"Dialog",
				viewModel);

			BringWindowToFront();

			if (viewModel.FilesProcessed)
			{
				// Refresh only the data-derived portions of the pipeline; keep the user's
				// current view (column layout, sort, filters).
				PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(
					PostUpdateProcessingStepType.MainDataTable,
					PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
				PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(
					PostUpdateProcessingStepType.SelectionBoxes,
					PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
				// Processes the two steps queued just above.
				await ProcessStepsAfterPopulateMainDataset();
			}
		}
		catch (Exception exception)
		{
			logger.LogError(exception, "Failed to open DRAVEZA Mailbox Manager");
			// On failure the splash is hidden immediately so the error box is not covered; the
			// finally still calls HideSplashScreen afterwards.
			HideSplashScreenImmediate();
			MessageBoxService.Show(
				"Unable to open the DRAVEZA Mailbox Manager.\n\n" + exception.Message,
				"DRAVEZA Mailbox Manager",
				MessageBoxButton.OK,
				MessageBoxImage.Error);
		}
		finally
		{
			HideSplashScreen();
			BringWindowToFront();
		}
	}

	/// <summary>
	/// Reads the current selection filters, asks the database service which main tables match them,
	/// and passes both to the plan view model together with the splash state and progress setters,
	/// so its initialization can report through them. Errors are only logged.
	/// </summary>
	public async Task ImplementationPlan()
	{
		try
		{
			ShowSplashScreen();
			SetSplashScreenState("Loading Implementation Plan");

			var currentSelectionFilters = GetFiltersDictionary();
			var mainTables = await databaseService.GetMainTablesToSearchAsync(currentSelectionFilters);

			HideSplashScreen();

			var viewModel = DI.Get<ImplementationPlanViewModel>();
			await viewModel.InitializeAsync(SetSplashScreenState, SetSplashScreenProgress, mainTables, currentSelectionFilters);
			viewModel.SetParentViewModel(this);

			BringWindowToFront();
			DialogService_ImplementationPlanView.ShowDialog(null, "Implementation Plan Analyzer", "Dialog", viewModel);
			BringWindowToFront();
		}
		catch (Exception exception)
		{
			logger.LogError(exception, exception.Message);
		}
		finally
		{
			HideSplashScreen();
			BringWindowToFront();
		}
	}

	/// <summary>
	/// Lets the user pick maintenance scripts, then runs each selected one in order through the
	/// database service with a timeout argument of 300, continuing after failures. Each step shows
	/// for at least two seconds, followed by its result message for 2.5 seconds, so the splash text
	/// stays readable.
	/// </summary>
	public async Task DatabaseMaintenance()
	{
		try
		{
			try
			{
				var dataModel = DatabaseMaintenanceViewModel.Create(connectionStringProvider.ActiveDatabaseName,
					// Shrink/TRUNCATELOG maintenance options are only offered when the active
					// platform allows file-level shrinks (see DatabaseOptimizationPolicy).
					DatabaseOptimizationPolicy.ShrinkAllowed(databaseService.SQLServerVersionDetails));
				dataModel.SetParentViewModel(this);

				var cancelUiCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
				var useScriptsUiCommand = new UICommand
				{
					Caption = "Process",
					IsCancel = false,
					IsDefault = true,
					Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(
						x => { }, x => dataModel.DatabaseMaintenanceOptionsSelected is not null && dataModel.DatabaseMaintenanceOptionsSelected.Count > 0)
				};

				BringWindowToFront();
				var dialogWindow = DialogService_DatabaseMaintenance.ShowDialog(new UICommand[] { cancelUiCommand, useScriptsUiCommand }, "Run Database Maintenance Scripts", "Dialog", dataModel);
				BringWindowToFront();
				// The selection count is checked again together with the returned command before
				// any script runs.
				if (dialogWindow == useScriptsUiCommand && dataModel.DatabaseMaintenanceOptionsSelected is not null && dataModel.DatabaseMaintenanceOptionsSelected.Count > 0)
				{
					using var db = new SqlConnection(connectionStringProvider.MasterConnectionString);
					{
						System.Diagnostics.Stopwatch buzzer = new();

						ShowSplashScreen();
						await db.OpenAsync();
						var msgString = string.Empty;

						var options = dataModel.DatabaseMaintenanceOptionsSelected;
						int totalOptions = options.Count;
						bool scriptSuccess = false;

						for (int i = 0; i < totalOptions; i++)
						{
							// Each entry is cast to DatabaseMaintenanceOption; an item of another
							// type throws, the outer catch logs it, and the remaining scripts do
							// not run.
							var option = (DatabaseMaintenanceOption)options[i];
							SetSplashScreenState("Running " + option.Description + " Script");
							// Progress is one-based: with 3 options the bar shows 1/3, 2/3, then
							// 3/3.
							SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(i + 1, totalOptions));
							await Task.Delay(SKU_BATCH_SIZE);
							scriptSuccess = false;
							buzzer.Restart();
							try
							{
								// A failing script is logged, and the loop continues with the next
								// option.
								await databaseService.ExecuteAsync(option.SQLScript, null, null, 300);
								scriptSuccess = true;
							}
							catch (Exception scriptEx)
							{
								logger.LogError(scriptEx, "Failed processing Script " + option.Name);
							}
							finally
							{
								buzzer.Stop();
							}

							// Pads short scripts to two seconds: a script taking 450 ms waits
							// another 1550 ms, while one taking 2 s or longer adds no wait.
							double remainingMs = 2000 - buzzer.Elapsed.TotalMilliseconds;
							if (remainingMs > 0)
								await Task.Delay(TimeSpan.FromMilliseconds(remainingMs));

							// The result text is shown on the splash and then logged as
							// information on success or as a warning on failure.
							msgString = (scriptSuccess ? "Success - " : "FAILED") + " to run " + option.Description;
							SetSplashScreenState(msgString);
							await Task.Delay(2500);
							if (scriptSuccess)
								logger.LogInformation(msgString);
							else
								logger.LogWarning(msgString);
						}

						return;
					}
				}

				return;
			}
			catch (Exception exception)
			{
				logger.LogError(exception, exception.Message);
				return;
			}
		}
		finally
		{
			BringWindowToFront();
			HideSplashScreen();
		}
	}

	/// <summary>
	/// Runs only when DoButtonsWork is true. Old margin rule text is updated and the custom groups
	/// view model is initialized behind the splash. The dialog is then shown, and the view model is
	/// disposed after it closes. The inner catch logs errors, and both finally blocks hide the
	/// splash and restore focus.
	/// </summary>
	public async Task ManageCustomGroups()
	{
		try
		{
			if (DoButtonsWork)
			{
				try
				{
					ShowSplashScreen();
					SetSplashScreenState("Loading Custom Group Details...");

					await UpdateOldMarginRuleTextAsync();

					var manageCustomGroupsViewModel = DI.Get<ManageCustomGroupsViewModel>();
					await manageCustomGroupsViewModel.InitializeManageCustomGroupsViewModelAsync();

					HideSplashScreen();
					BringWindowToFront();

					manageCustomGroupsViewModel.SetParentViewModel(this);
					DialogService_ManageCustomGroups.ShowDialog(new UICommand[] { }, "Manage Custom Groups", "Dialog", manageCustomGroupsViewModel);
					BringWindowToFront();

					// The instance is disposed as soon as the dialog closes, because it is not
					// used after that.
					manageCustomGroupsViewModel.Dispose();
				}
				catch (Exception exception)
				{
					logger.LogError(exception, exception.Message);
				}
				finally
				{
					BringWindowToFront();
					HideSplashScreen();
				}
			}
		}
		catch (Exception exception)
		{
			logger.LogError(exception, exception.Message);
		}
		finally
		{
			BringWindowToFront();
			HideSplashScreen();
		}

	}
}
