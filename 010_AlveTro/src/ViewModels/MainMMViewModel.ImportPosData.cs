/*
 * Implements the main view model's import commands. It covers pre-flight dialogs that offer to
 * switch the Selection Box view when active strategy rules use fields the current view lacks, and
 * the enable flags for POS import. It also runs file-dialog driven imports of a DRAVEZA conversion
 * spreadsheet, tab-separated GlobalFileConfig lines and Excel files with or without a custom map,
 * as well as the full POS import pipeline and an Mi9 file import. The methods share the splash
 * screen, MessageBoxService, OpenFileDialogService and per-pass fields such as
 * posIngestBuiltMainTables, retryPosImportRequested and reuseDownloadedPosFileOnce. ImportPOSData
 * runs in a fixed order: gates, optional network ingest, path resolution and execution, store
 * sync, purchase orders, queued post-processing, then a finally step that always drains the
 * post-processing queue.
 */
using DevExpress.Data.Filtering;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI;
using DevExpress.Printing;
using DevExpress.Spreadsheet;
using DevExpress.Utils.Svg;
using ExcelImporter.Models;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport;
using AlveTro.DataImport.Helpers;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, AlveTro.Services.IWhatsNewUi
{
    /// <summary>
    /// Asks Yes/No/Cancel about moving to a view that holds every missing field. Yes switches the
    /// view, rebuilds the boxes and returns true. No returns true without switching, and Cancel
    /// returns false, so the bool separates "go on" from "stop". Only the dictionary keys and its
    /// count reach the message; the rule lists in the values are not shown here.
    /// </summary>
    private async Task<bool> OfferViewSwitchAsync(
        AlveTro.Helper.Views.SelectionBoxView betterView,
        string currentViewName,
        Dictionary<string, List<string>> missingFields)
    {
        var message = new System.Text.StringBuilder();
        message.AppendLine($"Your current Selection Box view \"{currentViewName}\" is missing {missingFields.Count} field(s) used by the active strategy:\n");
        foreach (var kvp in missingFields)
        {
            // NameMapping may yield null, in which case the key is used as the display text. A
            // display equal to the key ignoring case prints the key alone, otherwise "key
            // (display)": key "QtyOH" with display "On Hand" prints "QtyOH (On Hand)", while
            // display "qtyoh" prints just "QtyOH".
            var display = this.fieldSettingsService.NameMapping(kvp.Key)?.DisplayText ?? kvp.Key;
            var label = display.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase) ? kvp.Key : $"{kvp.Key} ({display})";
            message.AppendLine($"  {label}");
        }

        message.AppendLine($"\nThe view \"{betterView.ViewName}\" contains all of these fields.");
        message.AppendLine($"\nSwitch to \"{betterView.ViewName}\" and continue with the strategy?");

        var resultSwitch = this.MessageBoxService.ShowMessage(
            message.ToString(),
            "Strategy Pre-flight Check",
            MessageButton.YesNoCancel,
            MessageIcon.Question);

        if (resultSwitch == MessageResult.Yes)
        {
            this.logger.LogInformation(
                "User chose to switch from '{OldView}' to '{NewView}' — rebuilding and continuing",
                currentViewName, betterView.ViewName);
            this.ShowSplashScreen();
            this.SetSplashScreenState($"Switching to \"{betterView.ViewName}\"...");
            // The active view name is set before BuildSelectionBoxesAsync so the rebuild that
            // follows works from the chosen view; the splash stays up across both steps.
            this.viewManagerViewModel.ActiveSelectionBoxViewName = betterView.ViewName;
            await this.BuildSelectionBoxesAsync();
            this.HideSplashScreen();
            return true;
        }

        return resultSwitch == MessageResult.No;
    }

    /// <summary>
    /// Variant for when the best view fixes only some missing fields. The improvement is the
    /// difference of the two counts: 5 currently missing and 2 still missing gives "would resolve 3
    /// of 5", followed by a list of the 2 that remain. Return values match OfferViewSwitchAsync:
    /// Yes switches and returns true, No returns true, Cancel returns false.
    /// </summary>
    private async Task<bool> OfferPartialViewSwitchAsync(
        AlveTro.Helper.Views.SelectionBoxView betterView,
        string currentViewName,
        Dictionary<string, List<string>> currentlyMissing,
        Dictionary<string, List<string>> stillMissingAfterSwitch)
    {
        int improvement = currentlyMissing.Count - stillMissingAfterSwitch.Count;
        var message = new System.Text.StringBuilder();
        message.AppendLine($"Your current Selection Box view \"{currentViewName}\" is missing {currentlyMissing.Count} field(s) used by the active strategy.\n");
        message.AppendLine($"The view \"{betterView.ViewName}\" is the best match and would resolve {improvement} of {currentlyMissing.Count} missing field(s).");
        message.AppendLine();
        // With nothing left missing, the remaining-fields list and the Field Manager hint are left
        // out, and only the resolve line and the question are shown.
        if (stillMissingAfterSwitch.Count > 0)
        {
            message.AppendLine($"However, {stillMissingAfterSwitch.Count} field(s) would still be missing:");
            foreach (var kvp in stillMissingAfterSwitch)
            {
                var display = this.fieldSettingsService.NameMapping(kvp.Key)?.DisplayText ?? kvp.Key;
                var label = display.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase)
                    ? kvp.Key
                    : $"{kvp.Key} ({display})";
                message.AppendLine($"  {label}");
            }

            message.AppendLine();
            message.AppendLine("To add these fields, use the Field Manager.");
        }

        message.AppendLine($"\nSwitch to \"{betterView.ViewName}\" and continue with the strategy?");

        var result = this.MessageBoxService.ShowMessage(
            message.ToString(),
            "Strategy Pre-flight Check",
            MessageButton.YesNoCancel,
            MessageIcon.Question);

        if (result == MessageResult.Yes)
        {
            this.logger.LogInformation(
                "User chose to switch from '{OldView}' to '{NewView}' (partial improvement: {Resolved}/{Total} fields resolved) — rebuilding and continuing",
                currentViewName, betterView.ViewName, improvement, currentlyMissing.Count);
            this.ShowSplashScreen();
            this.SetSplashScreenState($"Switching to \"{betterView.ViewName}\"...");
            this.viewManagerViewModel.ActiveSelectionBoxViewName = betterView.ViewName;
            await this.BuildSelectionBoxesAsync();
            this.HideSplashScreen();
            return true;
        }

        return result == MessageResult.No;
    }

    // ── Pre-flight: warn about missing fields ──

    private bool ShowMissingFieldsWarning(Dictionary<string, List<string>> missingFields)
    {
        var message = new System.Text.StringBuilder();
        message.AppendLine("The following fields are used in active strategy rules but are not in your current Selection Box view:\n");
        foreach (var kvp in missingFields)
        {
            var display = this.fieldSettingsService.NameMapping(kvp.Key)?.DisplayText ?? kvp.Key;
            var label = display.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase) ? kvp.Key : $"{kvp.Key} ({display})";
            message.AppendLine($"  {label}");
            message.AppendLine($"    Used by: {string.Join(", ", kvp.Value)}");
            message.AppendLine();
        }

        message.AppendLine("No other Selection Box view contains all missing fields.");
        message.AppendLine("To fix this, add the missing fields via Field Manager.\n");
        message.AppendLine("Continue executing strategy?");

        return this.MessageBoxService.ShowMessage(
            message.ToString(),
            "Strategy Pre-flight Check",
            MessageButton.YesNo,
            MessageIcon.Warning) == MessageResult.Yes;
    }
    /// <summary>
    /// False only for the Grocery_VMethod and None POS types; every other configured type allows
    /// POS import.
    /// </summary>
    public bool CanImportPOSData
    {
        get
        {
            if (this.applicationSettingsService.PointOfSaleSystemType == AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.Grocery_VMethod ||
                this.applicationSettingsService.PointOfSaleSystemType == AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.None)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The button additionally stays disabled while the pipeline reports busy.
    /// </summary>
    public bool CanImportPOSDataButton
    {
        get { return this.CanImportPOSData && !this.IsPipelineBusy; }
    }

    public async Task BulkUploadExcelFileToTableAsync()
    {
        await Task.Delay(0);
    }

    /// <summary>
    /// Lets the user pick a conversion workbook, starting in the stored ImportDirectory setting, or
    /// the default import path when none is stored. Closing the dialog without a file does nothing.
    /// </summary>
    public async Task ImportDRAVEZAConversionFile()
    {
        this.OpenFileDialogService.Title = "Import DRAVEZA Conversion File";
        this.OpenFileDialogService.Filter = "Excel(xlsx)|*.xlsx|Excel(xls)|*.xls|All Files (*.*)|*.*";
        this.OpenFileDialogService.FilterIndex = 0;
        var initialDirectory = await this.applicationSettingsService.GetValueAsync(ApplicationSettingKey.ImportDirectory, this.applicationSettingsService.GetDefaultImportPath());
        ((FileDialogServiceBase)(object)this.OpenFileDialogService).InitialDirectory = initialDirectory;

        if (this.OpenFileDialogService.ShowDialog())
        {
            var file = this.OpenFileDialogService.Files.First();
            var fileName = file.GetFullName();
            // The chosen file's folder is saved before loading, so the next dialog opens there
            // even if the load fails.
            await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.ImportDirectory, file.DirectoryName);
            this.ShowSplashScreen();
            this.SetSplashScreenState("Loading DRAVEZA Conversion File");
            var conversions = DRAVEZAConversionHelper.LoadExcel(fileName)!;
            // An empty sheet leaves the existing DRAVEZAConversions table untouched. The drop and
            // upload happen only when rows were read.
            if (conversions.Count > 0)
            {
                // Recreate the DRAVEZAConversions table with the current schema before uploading. Table is fine
                // to drop — the file the user just imported is the source of truth.
                await this.databaseService.ExecuteAsync(DRAVEZAConversionHelper.DropAndCreateTableSql());
                await DRAVEZAConversionHelper.UploadToDatabaseAsync(this.logger, this.databaseService, conversions);
            }

            this.HideSplashScreen();
            // Menu visibility is re-evaluated once the table may have changed, before the result
            // message is shown.
            await this.RaiseMenuItemVisibilityAsync();

            this.MessageBoxService.ShowMessage($"Imported {conversions.Count} Conversion Records to the\nDRAVEZAConversions Table.\n\nUse the Conversion Menu at the top to process!");
            BringWindowToFront();
        }
    }

    /// <summary>
    /// Reads every line of the chosen file and handles only lines that contain a tab. Columns are
    /// index 1 Section, 2 Name, 3 Key and 4 Value; a tab line with fewer than five columns throws
    /// out of this method. Rows are upserted on the Section, Name and Key triple.
    /// </summary>
    public async Task ImportGlobalFileConfigData()
    {
        if (this.OpenFileDialogService.ShowDialog())
        {
            var path = this.OpenFileDialogService.Files.First().GetFullName();
            var fileLines = File.ReadAllLines(path);

            foreach (var fileLine in fileLines)
            {
                if (fileLine.Contains('\t'))
                {
                    var dataSplit = fileLine.Split('\t');
                    var configType = dataSplit[0];
                    var Section = dataSplit[1];
                    var Name = dataSplit[2];
                    var Key = dataSplit[3];
                    var Value = dataSplit[4];
                    // Key is bracketed because KEY is a reserved word in SQL Server; the three
                    // values go in as parameters rather than into the SQL text.
                    var existingRow = (await databaseService.FindAsync<GlobalFileConfig>(x => x
                        .Where($"Section=@Section AND Name=@Name AND [Key]=@Key")
                        .WithParameters(new { Section, Name, Key }))).FirstOrDefault();
                    // A new triple is inserted even when Value is empty: "S\tN\tK\tV\t" splits
                    // into five parts with an empty fifth, so the row is created with an empty
                    // Value.
                    if (existingRow == null)
                    {
                        existingRow = new GlobalFileConfig
                        {
                            Section = Section,
                            Name = Name,
                            Key = Key,
                            Value = Value,
                        };
                        await databaseService.InsertAsync(existingRow);
                    }
                    else
                    {
                        // For an existing row, an empty Value column leaves the stored value
                        // untouched instead of blanking it.
                        if (!string.IsNullOrEmpty(Value))
                        {
                            existingRow.Value = Value;
                            await databaseService.UpdateAsync(existingRow);
                        }
                    }
                }
            }

            this.MessageBoxService.Show("Imported GlobalFileConfig File");
        }
    }

    /// <summary>
    /// Imports one Excel file either through a matching custom map or straight into a table named
    /// after the file. When no map files exist, the user is asked once up front. No ends the
    /// method; Yes sets noMap, which skips the map lookup and the second prompt later on.
    /// </summary>
    public async Task ImportMappedExcelData()
    {
        // for custom excel maps
        var noMap = false;
        if (!this.MapFilesExist())
        {
            noMap = true;
            var messageCreateMap = new StringBuilder();
            messageCreateMap.AppendLine("Excel Data Files can be Bulk Imported to your AlveTro Database using Custom Excel Map files Created using File/Utilities/Manage Excel Import Maps.");
            messageCreateMap.Append("Excel files can also be imported without a Custom Excel Import Maps.  The data will be imported to a table with the same name as the Excel file.\n");
            messageCreateMap.AppendLine("Note: Importing Excel files is an advanced feature.  Improper usage can corrupt your data.  Contact customer support for assistance.\n");
            messageCreateMap.AppendLine("Would you like to Import an Excel File without using an Import Map to a Table in your database?");
            var messageResult = this.MessageBoxService.ShowMessage(
                messageCreateMap.ToString(),
                "Custom Excel Map Files",
                MessageButton.YesNo,
                MessageIcon.Question);
            BringWindowToFront();
            if (messageResult == MessageResult.No)
            {
                return;
            }
        }

        // async processing
        try
        {
            this.OpenFileDialogService.Multiselect = false;
            this.OpenFileDialogService.Title = "Import Excel File";
            this.OpenFileDialogService.Filter = "Excel Files (xls)|*.xls|Excel Files (xlsx)|*.xlsx|All Files (*.*)|*.*";
            this.OpenFileDialogService.FilterIndex = 2;
            ((FileDialogServiceBase)(object)this.OpenFileDialogService).InitialDirectory = RegistryHelper.GetValue("ExcelDirectory", this.applicationSettingsService.GetDefaultImportPath());

            // Show the dialog.
            if (this.OpenFileDialogService.ShowDialog())
            {
                this.ShowSplashScreen();
                this.SetSplashScreenState("Opening File");
                var file = this.OpenFileDialogService.Files.FirstOrDefault();
                if (file != null)
                {
                    var excelFileName = file.GetFullName();
                    // GetDirectoryName can return null, for example for a root path; an empty
                    // string is stored then.
                    var directory = Path.GetDirectoryName(excelFileName) ?? string.Empty;
                    RegistryHelper.SetValue("ExcelDirectory", directory);

                    // The factory receives the splash callbacks so the map helper can drive
                    // progress itself; the using block disposes it after the import or on an
                    // exception.
                    using (var mapHelper = this.excelMapServiceFactoryDelegate.Invoke(this.ShowSplashScreen, this.SetSplashScreenState, this.SetSplashScreenProgress))
                    {
                        var hasMatch = true;
                        var mapMatchResult = noMap ? null : await mapHelper.GetExcelMapMatchModelAsync(excelFileName);
                        // Any of these cases drops to a mapless import: the user chose no map, no
                        // match model came back, the lookup recorded an exception, or it found no
                        // map files.
                        if (noMap || mapMatchResult == null || mapMatchResult.Exception != null || mapMatchResult.HasMapFiles == false)
                        {
                            var messageNoMap = new StringBuilder();
                            if (!noMap)
                            {
                                messageNoMap.AppendLine("No Matching Excel Import Map was Found!");
                                messageNoMap.AppendLine("Create/Edit Custom Excel Map Files using File/Utilities/Manage Excel Import Maps.\n");
                                messageNoMap.AppendLine("Excel files can also be imported without a Custom Excel Import Maps.  The data will be imported to a table with the same name as the Excel file.\n");
                            }

                            messageNoMap.AppendLine("Note: Importing Excel files is an advanced feature.  Improper usage can corrupt your data.  Contact customer support for assistance.\n");
                            messageNoMap.AppendLine($"Would you like to Import this Excel File to Table [{Path.GetFileNameWithoutExtension(excelFileName)}] in your database?");
                            // Only when maps exist but none matched is the user asked again; in
                            // the noMap case consent was already given, so a bare MapMatchModel is
                            // built from the file path instead.
                            if (!noMap)
                            {
                                var messageResult = this.MessageBoxService.ShowMessage(
                                    messageNoMap.ToString(),
                                    "Import Excel File",
                                    MessageButton.YesNo,
                                    MessageIcon.Question);
                                BringWindowToFront();
                                if (messageResult == MessageResult.No)
                                {
                                    // The splash screen is hidden before returning here.
                                    this.HideSplashScreen();
                                    return;
                                }
                            }
                            else
                            {
                                mapMatchResult = new MapMatchModel(excelFileName);
                            }

                            hasMatch = false;
                        }

                        // hasMatch stays true only when a usable map result came back, which
                        // selects the map-driven import; every other path reaches the mapless
                        // import.
                        var results = hasMatch
                            ? await mapHelper.ImportExcelFileUsingMapAsync(mapMatchResult!)
                            : await mapHelper.ImportExcelFileWithoutMapAsync(mapMatchResult!);

                        this.HideSplashScreen();
                        // Success shows a notification with the imported row count and the SQL
                        // table name; failure shows the Errors text in an error box.
                        if (results.Success)
                        {
                            this.ShowNotification("Excel Import Success", $"Imported {results.DataTableImportResult.RecordsImported} rows", "to Table " + results.SpreadsheetStatistics.SqlTableName);
                        }
                        else
                        {
                            this.MessageBoxService.ShowMessage(results.Errors, "Excel Import Errors", MessageButton.OK, MessageIcon.Error);
                            BringWindowToFront();
                        }
                    }
                }
            }
            else
            {
                this.SetSplashScreenState("\tOperation Cancelled");
                await Task.Delay(1000);
            }
        }
        catch (Exception ex)
        {
            this.HideSplashScreen();
            this.MessageBoxService.ShowMessage("Unable to Import Excel File\n" + ex.Message, "Excel Import Error", MessageButton.OK, MessageIcon.Error);
            BringWindowToFront();
            await Task.Delay(3000);
        }
    }

    /// <summary>
    /// Runs one full POS import pass and returns whether a file was imported. A retry requested
    /// during the final dialogs re-enters this method once, and the retry's result is returned
    /// instead.
    /// </summary>
    public async Task<bool> ImportPOSData(ModifierKeys? modifierKeys = null)
    {
        // Demo mode and an unmet BCP version both return false before the splash or the try block,
        // so the finally step does not run for them.
        if (this.IsDemoMode)
        {
            this.ShowDemoModeRestrictionMessage("Import POS Data");
            return false;
        }

        var connectionString = this.connectionStringProvider.ActiveConnectionString;
        this.logger.LogInformation("Begin POS Data Import");
        var importedFile = false;
        if (this.applicationSettingsService.PointOfSaleSystem.UseBCPImport && !this.BCPVersionRequirementIsMet())
        {
            return importedFile;
        }

        try
        {
            this.ShowSplashScreen();
            this.SetSplashScreenState("Loading " + (this.applicationSettingsService.PointOfSaleSystem.DisplayName ?? "POS") + " Data...");
            this.ResetAllSelectionControls();

            // When DoButtonsWork is false the whole body is skipped; importedFile stays false, but
            // the finally step still runs.
            if (this.DoButtonsWork)
            {
                await this.databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.MeltaNex.CreateMMVendorDataTable());

                // BisTrack feeds: copy the branch files in from the network import folder before importing.
                if (this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack)
                {
                    // Ingest failures are logged and reported but not rethrown, so the import goes
                    // on with whatever files are already in the local folder.
                    try
                    {
                        var networkResult = await DI.Get<AlveTro.DataImport.Services.INetworkBranchIngestService>()
                            .IngestBisTrackBranchesAsync(s => this.SetSplashScreenState(s));
                        if (networkResult.Ran)
                        {
                            this.SetSplashScreenState($"Copied {networkResult.Copied} branch file(s) from network — importing…");
                        }
                    }
                    catch (Exception ingestEx)
                    {
                        this.logger.LogError(ingestEx, "Network branch ingest failed — proceeding with local import folder as-is.");
                        this.NotifyImportError("Could not copy files from the network import folder. "
                            + "Import will continue with any files already in the local import folder.", "Network Import", ingestEx);
                    }
                }

                var importPath = await this.ResolveImportPathAsync(modifierKeys);

                this.logger.LogInformation(
                    "POS import path: L1={PosType} L2={SubType} L3={Format} handler={Handler}",
                    importPath.PosType,
                    importPath.SubTypeLabel,
                    importPath.FormatLabel,
                    importPath.HandlerName);

                // Reset the StoreManager-phase flag for THIS pass; the adapter's
                // UpdateLocalItemStatus('D'/'Y') sets it true when the adapter populated the regular
                // item tables, and the post-steps below skip the rebuilds when it's true.
                this.posIngestBuiltMainTables = false;
                // The adapter wraps this view model so the resolved path can report progress back
                // to it; the result says whether any file was imported.
                importedFile = await importPath.ExecuteAsync(new MainMMProgressAdapter(this));

                // Apply PURCHASE ORDERS exports (if any landed). An applied pass refreshes the POItem
                // flags, so its rebuild steps piggyback on the steps queued just below.
                var poResult = PurchaseOrderProcessingResult.None;
                if (importedFile)
                {
                    // Connection reporting happens only after an actual import.
                    var credentialService = DI.Get<AlveTro.Services.IPosCredentialService>();
                    credentialService.ReportActivePosConnectionAsync();
                    credentialService.ReportAlveTroDatabaseConnectionAsync();

                    // Silent sync: any branch in the feed that's missing from StoreManagerInfo (or
                    // missing from the active StoreGroup) gets added. No prompts, no notifications.
                    if (this.databaseService.UseStoreManagerInfo
                        && this.applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.GlobalParticipant)
                    {
                        try
                        {
                            var stores = await AlveTro.DataImport.Services.StoreManagerInfoWriter
                                .EnsureImportedPosStoresAsync(this.databaseService, this.applicationSettingsService.PointOfSaleSystemTypeName);
                            if (stores > 0)
                            {
                                this.logger.LogInformation("Import: added {Count} new store(s) to StoreManagerInfo", stores);
                            }

                            // Private-label control stores live BESIDE the chain as their own StoreGroup, never on
                            // the generic group (which is reconciled from the feed).
                            await this.ReconcileGenericStoreManagerAsync();

                            if (this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
                            {
                                var migrated = await AlveTro.DataImport.Services.StoreManagerInfoWriter
                                    .ConvertMi9GroupingOnceAsync(this.databaseService, this.globalFileConfigService);
                                if (migrated > 0)
                                {
                                    this.logger.LogInformation("Import: {Count} Store Manager row(s) filled, added or grouped from the Mi9 branch list", migrated);
                                }
                            }
                        }
                        catch (Exception syncEx)
                        {
                            this.logger.LogWarning(syncEx, "Import: failed to sync imported stores into StoreManagerInfo");
                        }
                    }

                    // BisTrack — the branch rows are authoritative: drop any Store Manager row whose
                    // branch no longer exists in the feed. Never touches manually maintained chains.
                    if (this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack
                        && this.databaseService.UseStoreManagerInfo)
                    {
                        // The purge runs only for the BisTrack type with Store Manager info
                        // enabled, after the store sync above.
                        await this.PurgeOrphanedImportedStoresAsync();
                    }

                    // Purchase orders are processed in both branches, so POs dropped in without
                    // item files are still applied.
                    poResult = await this.ProcessBisTrackPurchaseOrdersAsync();

                    // Whether the POS main table applies to the configured store number is decided
                    // once here and passed to the planner below.
                    var usePosMainTable = this.applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(this.applicationSettingsService.StoreNumber);

                    // Telemetry bits + StoreUpdate broadcast (mirror Globals via UpdateDataUpdateDateAsync).
                    // Deliberately NOT UpdateUpdateDataTablesAsync — that full refresh rebuilds the
                    // inventory/basepricing tables and their indexes, which is slow and unnecessary here.
                    this.ShowSplashScreen();
                    // Stored as DateTime.Now.ToString(), so the saved text follows the current
                    // culture's date format.
                    await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.LastDataUpdateDate, DateTime.Now.ToString());
                    await this.UpdatePosDataFreshnessDisplayAsync(forcePublish: false);

                    // Refresh the data-age warning AFTER the per-branch freshness baseline so it reads the
                    // post-import oldest-branch date — and lets the amber banner self-clear once every branch
                    // is current again.
                    await this.RefreshDataAgingIndicatorAsync();

                    this.SetSplashScreenState("Rebuilding Internal Database");
                    // Progress is shown as step 3 of 4.
                    this.SetSplashScreenProgress(3, 4);
                    await this.databaseService.UpdateDataUpdateDateAsync("STORE");

                    // Ask the planner which of the always-on rebuild passes this import needs and queue ONLY
                    // those — a normal POS ingest no longer pays for passes it doesn't need. ProcessStepsAfter-
                    // PopulateMainDataset then runs the queue (skipping the rebuilds, per posIngestBuiltMainTables,
                    // when the adapter already produced main tables).
                    foreach (var step in PosImportPostProcessingPlanner.Plan(importPath, usePosMainTable, this.databaseService.UseSingleMainTable))
                    {
                        // Each planned step is queued as an Add event, and the queue is then run
                        // once.
                        this.PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(step, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    }
                    await this.ProcessStepsAfterPopulateMainDataset();
                }
                else
                {
                    // No item files this pass — still apply any POs that were dropped in.
                    poResult = await this.ProcessBisTrackPurchaseOrdersAsync();
                    // With nothing imported, post-processing is queued only when purchase orders
                    // were applied or cleared; otherwise nothing is rebuilt.
                    if (poResult.POsApplied > 0 || poResult.ClearedPOs > 0)
                    {
                        // Same planner, nothing-to-drive-it case: only what applying the POs needs.
                        foreach (var step in PosImportPostProcessingPlanner.PlanForPurchaseOrdersOnly())
                        {
                            this.PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(step, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        }

                        await this.ProcessStepsAfterPopulateMainDataset();
                    }
                }

                // The purchase-order outcome is reported on both branches, including
                // PurchaseOrderProcessingResult.None when nothing was processed.
                this.ReportPurchaseOrderOutcome(poResult);
            }
        }
        catch (Exception exFolder)
        {
            // An SQL Server fault (memory exhaustion / session deadlock picked as victim) is a
            // recoverable failure with platform-specific remediation — never surface the raw
            // error as a generic import failure.
            if (SqlResourceFailureClassifier.Classify(exFolder) != SqlResourceFailureKind.None)
            {
                await this.NotifyImportFailureAsync(new PosImportFailure(exFolder, 0, 0, "Importing POS data", sqlResourceFailure: false), "Import POS Data");
            }
            else
            {
                this.logger.LogError(exFolder, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                this.NotifyImportError("An error occurred while importing " + (this.applicationSettingsService?.PointOfSaleSystem?.DisplayName ?? "POS") + " data.\n\n" + exFolder.Message, "Import POS Data", exFolder);
            }
        }
        finally
        {
            // catch-all for ending process in case of cancelations/errors
            await this.ProcessStepsAfterPopulateMainDataset();
        }

        this.HideSplashScreen();

        // Only surface store-configuration problems to the user when the data import actually
        // succeeded. When the file import was cancelled or failed earlier in the pipeline, the
        // problems recorded for this attempt are stale context the user didn't ask about and
        // would otherwise spuriously resurface the same dialog. Clearing here also guarantees
        // the next dialog reflects the current attempt, not the prior one.
        if (importedFile)
        {
            // Store-configuration dialogs run only after a successful import; a failed or
            // cancelled pass clears the recorded issues instead.
            await this.NotifyStoreConfigurationIssuesAsync();
        }
        else
        {
            this.storeConfigurationIssues.Clear();
        }

        // "Cancel & Fix" handling: the dialog has closed and the user was taken to Branch / Store
        // Group Configuration. That UI may have edited the import folder, so re-run the import —
        // with the imported-on footer excluded for this pass only (one-shot). The guard bounds
        // the flow: a second attempt can never itself request another retry.
        if (this.retryPosImportRequested)
        {
            // The request flag is cleared before re-entering, and reuseDownloadedPosFileOnce is
            // reset in the finally block even if the retry throws, so it never outlives that one
            // nested call.
            this.retryPosImportRequested = false;
            this.reuseDownloadedPosFileOnce = true;
            try
            {
                return await this.ImportPOSData(modifierKeys);
            }
            finally
            {
                this.reuseDownloadedPosFileOnce = false;
            }
        }

        return importedFile;
    }

    /// <summary>
    /// Loads Mi9 data inside a splash run and returns true only for a complete load. There are
    /// three outcomes. A service error is reported at once and returns false. An incomplete read
    /// builds a failure that is reported after the splash run ends and returns false. A complete
    /// read returns true, with a warning box when rows or files were left out.
    /// </summary>
    private async Task<bool> RunMi9ImportAsync()
    {
        var imported = false;
        PosImportFailure? failure = null;
        // Registers the Mi9 data service as a busy source with the debouncer before the run
        // starts.
        this.busyDebouncer.AddSourceListener("Mi9DataService");

        await this.progressUpdater.RunWithSplashAsync(
            async () =>
            {
                // Persistence (raw import, select-criteria derivation, group rebuild) runs entirely in the
                // DataImport layer. The UI only renders: splash progress, completion / incomplete dialogs.
                var r = await DI.Get<AlveTro.DataImport.Services.Mi9.Mi9DataService>().LoadMi9DataFromFilesAsync();
                // An unsuccessful service result is reported immediately, and the lambda returns
                // with both imported and failure left unset.
                if (!r.IsSuccess)
                {
                    this.NotifyImportError(r.ErrorMessage, "Mi9 Import Error", r.Error);
                    return;
                }

                var result = r.Value;

                // The read itself failed on some files even after retries. The data that did load stays
                // in the database, but rebuilding from it would cook a group from a partial picture — report it
                // the same way as a failed import and leave the groups alone.
                if (result.IsIncomplete)
                {
                    // Zero is passed as the first count and the loaded record count as the second;
                    // the groups are not rebuilt, as the message tells the user.
                    failure = new PosImportFailure(
                        new Exception(
                            result.ProblemSummary + Environment.NewLine + Environment.NewLine +
                            "The store groups were not rebuilt, so the prices you see are from the last complete import. " +
                            "Fix the file(s) and import again. Details are in Mi9ImportProcessing.log."),
                        0,
                        result.RecordImported,
                        "Mi9 import");
                }
                else
                {
                    imported = true;
                    this.SetSplashScreenState($"Successfully Imported {result.FilesProcessed:N0} Files with {result.RecordImported:N0} Records");

                    // Everything that could not be loaded is logged and, when a user is present, listed in
                    // the completion message — dropped data is never a silent success.
                    if (result.RowsLeftOut > 0 || result.SkippedFileNames.Any())
                    {
                        this.logger.LogWarning("Mi9 import finished with rows left out: {Summary}", result.ProblemSummary);
                        // In headless mode the left-out rows are only logged; with a user present,
                        // the splash is hidden first so the warning box is not covered.
                        if (!this.IsHeadless)
                        {
                            this.HideSplashScreen();
                            this.MessageBoxService.ShowMessage(
                                "The Mi9 import finished, but not everything in the files was loaded:" + Environment.NewLine + Environment.NewLine +
                                result.ProblemSummary + Environment.NewLine + Environment.NewLine +
                                "The store groups will now be rebuilt from what was loaded. Details are in Mi9ImportProcessing.log.",
                                "Mi9 Import",
                                MessageButton.OK,
                                MessageIcon.Warning);
                            BringWindowToFront();
                        }
                    }
                    else
                    {
                        // Without problems, the splash success text stays visible for 2.5 seconds
                        // before the run ends.
                        await Task.Delay(2500);
                    }
                }
            },
            "Loading Mi9 Data");

        // The failure is reported only after RunWithSplashAsync has returned.
        if (failure != null)
        {
            await this.NotifyImportFailureAsync(failure, "Mi9 Import");
        }

        return imported;
    }
}
