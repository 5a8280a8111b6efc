/*
 * Runs the point-of-sale import flows for the main view model: Falcon spreadsheet or CSV files,
 * IxvaTec MS Access extraction, SQL fetches for SpruceWareNet and IxvaTecMAX, the DRAVEZA member
 * retail CSV, and Propello exports. Each flow shows the splash screen, finds or fetches the data,
 * hands the parsing to a service, then hides the splash and reports any problem through
 * MessageBoxService. Each flow returns true only when new data reached the store. The SQL flow
 * also runs its fetch through a completeness gate. That gate is built from earlier
 * ImportProcessing rows, which the Falcon and IxvaTec flows write after they succeed. Those two
 * success paths end with the splash showing "Rebuilding Internal Database..." at step 1 of 3, so
 * the caller can carry on with it.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI;
using AlveTro.Common;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using AlveTro.ComponentLicensing;
using AlveTro.Extensions;
using AlveTro.Models.Propello;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Propello;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;

using AlveTro.Database.Extensions;
using Dapper;
using Microsoft.Data.SqlClient;
using System.Threading.RateLimiting;

using AlveTro.Common.Helper;
using AlveTro.Data;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        // ── Extracted Import Methods -──────────────────────────────────────────

        /// <summary>
        /// Handles the Falcon import flow.
        /// </summary>
        private async Task<bool> RunFalconImportAsync()
        {
            // Stays false on every path except a successful store import, so the caller can tell
            // whether anything new arrived.
            bool imported = false;

            ShowSplashScreen();

            SetSplashScreenState("Loading Falcon file...");

            // The default import folder is read each run, so a path changed in Options (or by
            // TryFindIxvaTecFile) takes effect straight away.
            var impFolder = applicationSettingsService.GetDefaultImportPath();
            // Keeps only .xlsx, .xls and .csv files, with the extension lowercased first, and
            // skips names starting "~$", which Office uses for its lock files. Sorting newest
            // write time first makes First() take the latest file. For example, with a.csv written
            // earlier and b.xlsx written later, b.xlsx is imported and a.csv waits.
            string[] falconFiles = Directory.GetFiles(impFolder)
                .Where(f => {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    return (ext == ".xlsx" || ext == ".xls" || ext == ".csv")
                        && !Path.GetFileName(f).StartsWith("~$");
                })
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();

            // With no candidate file, the splash is hidden before the warning so the message box
            // is not covered, and the method returns false.
            if (falconFiles.Length == 0)
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage(
                    $"No Falcon import files (.csv or .xlsx) found in {impFolder}.\n\nPlease place your Falcon export file in this directory.",
                    "Falcon Import", MessageButton.OK, MessageIcon.Warning);
                BringWindowToFront();
            }
            else
            {
                string importFile = falconFiles.First();
                // The extension picks the parser. ".CSV" also matches because the compare ignores
                // case, while .xlsx and .xls both go to the Excel importer.
                bool isCsv = Path.GetExtension(importFile).Equals(".csv", StringComparison.OrdinalIgnoreCase);

                logger.LogInformation("Falcon import: loading {File}", Path.GetFileName(importFile));

                // Both loaders return a Result<int> whose Value is the number of records stored,
                // which is used as RecordsImported below.
                Result<int> result = isCsv
                    ? await ImportFalconCsvToStoreAsync(importFile)
                    : await ImportFalconExcelToStoreAsync(importFile);

                // The splash is hidden before either outcome, because both branches may show a
                // message box.
                HideSplashScreen();

                if (result.IsSuccess)
                {
                    int recordCount = result.Value;
                    imported = true;
                    // Stamps the STORE data as freshly updated before the import history is
                    // rewritten.
                    await databaseService.UpdateDataUpdateDateAsync("STORE");
                    //  Clear / delete previous records
                    await databaseService.ExecuteAsync("DELETE FROM ImportProcessing WHERE POSName = 'Falcon'");

                    // Each ImportProcessing row holds a store's record count.
                    // BuildPosFetchGateInputAsync later reads these rows by POS name as the
                    // previous run's baseline.
                    await databaseService.InsertAsync(new ImportProcessing
                    {
                        POSName = applicationSettingsService.PointOfSaleSystemTypeName,
                        BaseImportFileName = Path.GetFileName(importFile),
                        CreateDate = DateTime.Now,
                        DLLName = string.Empty,
                        POSStoreNumber = applicationSettingsService.StoreNumber,
                        RecordsImported = recordCount
                    });

                    logger.LogInformation("Recorded Falcon import: {Count} records for store {Store}",
                        recordCount, applicationSettingsService.StoreNumber);

                    // Rename the import file to .bak so it isn't re-imported next run
                    try
                    {
                        // Appends a bracketed timestamp and ".bak" after the full name, so
                        // "sales.csv" becomes "sales.csv[yyyyMMdd_HHmmss].bak". The new extension
                        // no longer passes the filter above, so the file is not picked up again.
                        string backupPath = importFile + $"[{DateTime.Now:yyyyMMdd_HHmmss}].bak";
                        File.Move(importFile, backupPath);
                        logger.LogInformation("Renamed {File} to {Backup}",
                        System.IO.Path.GetFileName(importFile), Path.GetFileName(backupPath));
                    }
                    catch (Exception ex)
                    {
                        // A failed rename is only logged and the import still counts as done. The
                        // file keeps its extension, so as the newest match it would be read again
                        // next run.
                        logger.LogWarning(ex, "Failed to rename Falcon import file");
                    }

                    // The splash is reopened and left showing on return, at step 1 of 3, for the
                    // rebuild that follows the import.
                    ShowSplashScreen();
                    SetSplashScreenState("Rebuilding Internal Database...");
                    SetSplashScreenProgress(1, 3);

                }
                else
                {
                    logger.LogWarning("Falcon import failed: {Error}", result.ErrorMessage);
                    MessageBoxService.ShowMessage(
                        result.ErrorMessage,
                        "Falcon Import Error",
                        MessageButton.OK,
                        MessageIcon.Error);
                    BringWindowToFront();
                }
            }

            return imported;
        }


        /// <summary>
        /// Handles the IxvaTec MS Access import flow.
        /// </summary>
        private async Task<bool> RunIxvaTecImportAsync()
        {
            bool imported = false;

            ShowSplashScreen();

            SetSplashScreenState("Importing IxvaTec Data...");

            // The importer's progress and exception events drive this view model's splash handlers
            // during the extraction.
            var ixvaTecImporter = DI.Get<IIxvaTecImportExportService>();
            ixvaTecImporter.OnSetSplashScreenProgress += SplashScreenEvent_OnSetSplashScreenProgress;
            ixvaTecImporter.OnExceptionNotify += SplashScreenEvent_OnExceptionNotify;

            // Extracts from the default import folder and returns the number of records on
            // success.
            var extractResult = await ixvaTecImporter.CreateIxvaTecDataFileFromMSAccessAsync(applicationSettingsService.GetDefaultImportPath());

            // After this, a retry loop runs only while the failure is an
            // IxvaTecFileNotUsableException and the user picks a file in TryFindIxvaTecFile. Any
            // other error, a No, or a cancelled dialog ends the loop with the last result.
            HideSplashScreen();

            // Can't find it? Let the user point at it and go around again.
            while (!extractResult.IsSuccess && extractResult.Error is IxvaTecFileNotUsableException missing && TryFindIxvaTecFile(missing))
            {
                ShowSplashScreen();
                SetSplashScreenState("Importing IxvaTec Data...");
                // GetDefaultImportPath is read again so the retry uses any folder that
                // TryFindIxvaTecFile just saved. If the user picked the same rejected file, the
                // path is unchanged and the same extraction runs again.
                extractResult = await ixvaTecImporter.CreateIxvaTecDataFileFromMSAccessAsync(applicationSettingsService.GetDefaultImportPath());
                HideSplashScreen();
            }

            if (extractResult.IsSuccess)
            {
                imported = true;
                await databaseService.UpdateDataUpdateDateAsync("STORE");
                int recordCount = extractResult.Value;
                // BaseImportFileName is the fixed database name, because this path reads the
                // IxvaTec database rather than a file chosen from a listing.
                await databaseService.InsertAsync(new ImportProcessing
                {
                    POSName = applicationSettingsService.PointOfSaleSystemTypeName,
                    BaseImportFileName = "IxvaTec.RS",
                    CreateDate = DateTime.Now,
                    DLLName = string.Empty,
                    POSStoreNumber = applicationSettingsService.StoreNumber,
                    RecordsImported = recordCount
                });

                logger.LogInformation("Recorded IxvaTec import: {Count} records for store {Store}",
                    recordCount, applicationSettingsService.StoreNumber);

                // As in the Falcon flow, the splash stays up at step 1 of 3 for the caller's
                // rebuild.
                ShowSplashScreen();
                SetSplashScreenState("Rebuilding Internal Database...");
                SetSplashScreenProgress(1, 3);
            }
            else if (extractResult.Error is IxvaTecFileNotUsableException)
            {
                // Quiet skip - IxvaTec isn't installed here, or the file was
                // cancelled out of. Logged, no error shown.
                logger.LogWarning("IxvaTec import not run: {Error}", extractResult.ErrorMessage);
                BringWindowToFront();
            }
            else
            {
                // Any failure other than an unusable file is shown to the user as an error.
                logger.LogWarning("IxvaTec import failed: {Error}", extractResult.ErrorMessage);
                MessageBoxService.ShowMessage(
                    extractResult.ErrorMessage,
                    "IxvaTec Import Error",
                    MessageButton.OK,
                    MessageIcon.Error);
                BringWindowToFront();
            }

            return imported;
        }

        /// <summary>
        /// IxvaTec.RS couldn't be read. Say what's wrong, offer to point at the
        /// file, and if the user picks one that checks out as IxvaTec's, switch the
        /// Import Path (and Export Path) to its folder in Options so it doesn't happen
        /// again. Returns true if there's a file to retry with.
        /// </summary>
        private bool TryFindIxvaTecFile(IxvaTecFileNotUsableException notUsable)
        {
            // The prompt text is built from the exception's message. Any answer other than Yes
            // returns false, which ends the caller's loop and leads to its quiet, log-only branch.
            var wantsToLook = MessageBoxService.ShowMessage(
                IxvaTecImportMessages.OfferToFind(notUsable.Message),
                "IxvaTec Import",
                MessageButton.YesNo,
                MessageIcon.Warning);

            if (wantsToLook != MessageResult.Yes)
            {
                // Declining leaves the settings untouched.
                return false;
            }

            string chosen;
            // Keeps reopening the dialog until the chosen file passes the IxvaTec check or the
            // user cancels.
            while (true)
            {
                // The dialog properties are set again on every pass through the loop, so each
                // reopening starts from the same filter and title.
                OpenFileDialogService.Multiselect = false;
                OpenFileDialogService.Title = "Find IxvaTec's IxvaTec.RS";
                OpenFileDialogService.Filter =
                    "IxvaTec database (IxvaTec.RS)|IxvaTec.RS|All Files (*.*)|*.*";
                OpenFileDialogService.FilterIndex = 1;

                // The start folder is chosen in order: "Rock" under Program Files (x86) if it
                // exists, else the folder of the rejected file, else the default import path when
                // the rejected path has no directory part.
                var rockFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Rock");
                ((FileDialogServiceBase)OpenFileDialogService).InitialDirectory = Directory.Exists(rockFolder)
                    ? rockFolder
                    : Path.GetDirectoryName(notUsable.FilePath) ?? applicationSettingsService.GetDefaultImportPath();

                // Cancelling the dialog returns false at any pass, ending the retry loop in the
                // caller.
                if (!OpenFileDialogService.ShowDialog())
                {
                    return false;
                }

                // Multiselect is off, so the first entry is the only file chosen.
                chosen = OpenFileDialogService.Files.First().GetFullName();
                // Only a file that passes the IxvaTec check leaves the loop. Any other file shows
                // the WrongFile warning and the dialog reopens.
                if (IxvaTecImportMessages.IsIxvaTecFile(chosen))
                {
                    break;
                }

                MessageBoxService.ShowMessage(
                    IxvaTecImportMessages.WrongFile(chosen),
                    "IxvaTec Import",
                    MessageButton.OK,
                    MessageIcon.Warning);
            }

            // Full paths are compared ignoring case, so "C:\Rock\IxvaTec.RS" and
            // "c:\rock\ixvatec.rs" count as the same file, and the settings are left as they are.
            if (string.Equals(Path.GetFullPath(chosen), Path.GetFullPath(notUsable.FilePath), StringComparison.OrdinalIgnoreCase))
            {
                // They pointed straight at the file the library already rejected.
                // Nothing to change - just go around again.
                return true;
            }

            // The chosen file always has a directory here, since it came from an open-file dialog.
            var folder = Path.GetDirectoryName(chosen)!;
            // Both the import and export paths move to the folder of the chosen file, so the next
            // extraction reads from there.
            applicationSettingsService.SetDefaultImportPath(folder);
            applicationSettingsService.SetDefaultExportPath(folder);
            logger.LogInformation("IxvaTec: Import Path and Export Path set to {Folder} (user browsed to {File})", folder, chosen);

            return true;
        }

        /// <summary>
        /// Assembles what the POS Import Completeness Gate needs to judge this fetch —
        /// per-store row counts, whether the connection ever opened, the number of stores
        /// found, and what each store delivered last time.
        ///
        /// The "last known rows" figures come from the previous run's ImportProcessing rows,
        /// and a SQL hiccup reading them must not take the import down with it. Worst case
        /// that falls back to a zero baseline, which turns the shrink check off for that run.
        /// </summary>
        private async Task<PosFetchGateInput> BuildPosFetchGateInputAsync(PosFetchSnapshot fetch)
        {
            // Keys are trimmed store numbers compared ignoring case. If two history rows share a
            // store, the one read last wins.
            var lastKnownRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string posName = applicationSettingsService.PointOfSaleSystemTypeName;
                // Only the two columns the baseline needs are selected, filtered by the current
                // POS type name.
                IEnumerable<ImportProcessing> previous = await databaseService.QueryAsync<ImportProcessing>(
                    "SELECT POSStoreNumber, RecordsImported FROM ImportProcessing WHERE POSName = @pos",
                    new { pos = posName });

                // A null query result is treated as no history, which leaves every baseline at
                // zero.
                foreach (var row in previous ?? Array.Empty<ImportProcessing>())
                {
                    // Rows with a blank store number cannot be matched to a fetched store, so they
                    // are skipped.
                    if (!string.IsNullOrWhiteSpace(row.POSStoreNumber))
                    {
                        lastKnownRows[row.POSStoreNumber.Trim()] = row.RecordsImported;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read ImportProcessing history; skipping the row-count sanity check");
            }

            // The default is 50. A configured value is accepted only from 1 to 100: "75" gives 75,
            // while "0", "150", "abc" or an empty value keep 50, as does a failed read.
            int shrinkFloorPercent = 50;
            try
            {
                string? raw = await globalFileConfigService.GetValueAsync<string?>("SETTINGS", "POSIMPORT", "ShrinkFloorPercent", string.Empty);
                if (int.TryParse(raw, out var configured) && configured > 0 && configured <= 100)
                {
                    shrinkFloorPercent = configured;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read ShrinkFloorPercent; using {Default}", 50);
            }

            // Builds one gate row per fetched store. A store counts as successful only if both its
            // fetch and its bulk upload succeeded. For example, fetched store " 12 " matches
            // history "12" with 900 rows, while a store with no history gets a baseline of 0.
            List<PosStoreGateRow> rows = fetch.StoreResults
                .Select(r => new PosStoreGateRow(
                    r.Store,
                    r.RowsFetched,
                    r.Succeeded && r.BulkUploadSucceeded,
                    lastKnownRows.TryGetValue(r.Store.Trim(), out var last) ? last : 0))
                .ToList();

            // The number of stores found is passed next to the per-store rows, so the gate can
            // compare what was discovered with what was delivered.
            return new PosFetchGateInput(fetch.ConnectionOpened, fetch.StoresDiscovered.Count, rows, shrinkFloorPercent);
        }

        /// <summary>
        /// Applies the gate's verdict and reports whether the import should proceed.
        ///
        /// • Abort   → stop, existing data untouched, and say so rather than claiming success.
        /// • Confirm → ask first; nobody is silently overwritten with a bad snapshot. A headless
        ///             run can't be asked, so it declines.
        /// • Proceed → carry on.
        /// </summary>
        private async Task<bool> ApplyPosFetchDecisionAsync(PosFetchDecision decision, PosFetchSnapshot fetch)
        {
            // The display name is used in the message titles below.
            string posName = applicationSettingsService.PointOfSaleSystem.DisplayName;

            if (decision.Verdict == PosFetchVerdict.Abort)
            {
                logger.LogWarning("POS fetch gate ABORT: {Reason}", decision.LogReason);
                // A fatal reason recorded by the fetch takes the place of the gate's own user
                // message. Either way the existing data is left as it is.
                NotifyImportError(fetch.FatalReason ?? decision.UserMessage, posName + " Import", null);
                // Every path that declines the import refreshes the freshness display with true
                // before returning false.
                await UpdatePosDataFreshnessDisplayAsync(true);
                return false;
            }

            if (decision.Verdict == PosFetchVerdict.Confirm)
            {
                logger.LogWarning("POS fetch gate CONFIRM: {Reason}", decision.LogReason);

                // A headless run has nobody to answer the prompt, so it takes the decline path.
                if (IsHeadless)
                {
                    // No one to ask. Declining keeps the previous good data — the safe
                    // side to be wrong on for an unattended run.
                    logger.LogWarning("Headless run — declining the incomplete POS import rather than overwriting data");
                    await UpdatePosDataFreshnessDisplayAsync(true);
                    return false;
                }

                // The splash is hidden so the question is visible. It is shown again only if the
                // user accepts, since the import then goes on.
                HideSplashScreen();
                MessageResult answer = MessageBoxService.ShowMessage(
                    decision.UserMessage,
                    "Incomplete " + posName + " Data",
                    MessageButton.YesNo,
                    MessageIcon.Warning);
                BringWindowToFront();

                if (answer != MessageResult.Yes)
                {
                    logger.LogInformation("User declined the incomplete POS import — existing data kept");
                    await UpdatePosDataFreshnessDisplayAsync(true);
                    return false;
                }

                logger.LogWarning("User accepted the incomplete POS import");
                ShowSplashScreen();
            }

            // Reached by Proceed, and by Confirm once the user has said Yes.
            return true;
        }

        /// <summary>
        /// Handles the SQL POS import flow used by SpruceWareNet and IxvaTecMAX.
        /// </summary>
        private async Task<bool> RunSpruceIxvaTecMaxImportAsync()
        {
            bool imported = false;
            logger.LogInformation("SpruceWareNet OR IxvaTecMAX Detected for import");

            ShowSplashScreen();
            // Turns on the splash's cancel option. The fetch below gets
            // CancellationTokenSource.Token, and a cancel arrives as the
            // OperationCanceledException handled further down.
            EnableSplashScreenCancel("Spruce data import", true);

            SetSplashScreenState($"Extracting " + applicationSettingsService.PointOfSaleSystem.DisplayName + " Data...");

            bool importFileCreated = false; // So when doing the old file, we want to know that the file was created
            // Events are subscribed here and removed at the end of the method, so the resolved
            // worker stops driving the splash afterwards.
            var importExportWorker = DI.Get<SprucewareNetIxvaTecMaxImportExportService>();
            importExportWorker.OnSetSplashScreenProgress += SplashScreenEvent_OnSetSplashScreenProgress;
            importExportWorker.OnSetSplashScreenState += SplashScreenEvent_OnSetSplashScreenState;
            importExportWorker.OnExceptionNotify += SplashScreenEvent_OnExceptionNotify;

            bool reprocessExistingFile = false;
            // Without configured connections nothing is fetched, and the method drops through to
            // the cleanup and returns false.
            if (!importExportWorker.HasConnections)
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage($"There are no Connections!\n\nPlease set-up in Tools/Options/{applicationSettingsService.PointOfSaleSystem.DisplayName}.", "Connections Error", MessageButton.OK, MessageIcon.Error);
                BringWindowToFront();
            }
            else
            {
                // Files left from an earlier extraction are listed. Answering Yes skips a new
                // fetch and uploads those files again instead.
                int fileCount = importExportWorker.SprucewareNetIxvaTecExistingFileCount();
                if (fileCount > 0)
                {
                    var plural = fileCount == 1 ? "file" : "files";
                    var files = string.Join("\n", importExportWorker.SpruceIxvatecFileNames);
                    HideSplashScreen();
                    MessageResult reImport = MessageBoxService.ShowMessage($"Would you like to Re-Process the existing {plural}?\n\n{files}", $"Re-Process {plural}", MessageButton.YesNo, MessageIcon.Question);
                    reprocessExistingFile = (reImport == MessageResult.Yes);
                    BringWindowToFront();
                }

                if (false == reprocessExistingFile)
                {
                    try
                    {
                        //  We are NOT reprocessing an existing files, so go get new data
                        logger.LogInformation("Not reprocessing and old file - Direct Import");
                        // The snapshot is kept in lastPosFetch so other code can see the latest
                        // fetch result, whatever the gate decides.
                        PosFetchSnapshot fetch = await importExportWorker.CreateSprucewareNetIxvaTecMaxFilesFromSQLView(true, CancellationTokenSource.Token);
                        lastPosFetch = fetch;

                        // importFileCreated becomes true only when the gate says Proceed, or says
                        // Confirm and the user accepts.
                        PosFetchDecision decision = PosFetchCompletenessGate.Evaluate(await BuildPosFetchGateInputAsync(fetch));
                        importFileCreated = await ApplyPosFetchDecisionAsync(decision, fetch);

                        logger.LogInformation(
                            "Direct Data Imported {Outcome} ({Rows} rows across {Stores} store(s))",
                            importFileCreated ? "SUCCESSFULLY" : "UnSuccessfully",
                            fetch.TotalRowsFetched, fetch.StoreResults.Count);
                    }
                    catch (OperationCanceledException)
                    {
                        // Deliberately stopped via the 'Cancel Data Import' button. 'imported'
                        // stays false, so the outer ladder stops here — nothing else should run
                        // after someone said no.
                        HideSplashScreen();
                        // posImportCancelled tells the caller that the user stopped the import,
                        // which is different from a failed one.
                        logger.LogInformation("Spruce data import was cancelled by user");
                        posImportCancelled = true;
                        MessageBoxService.ShowMessage("Import was cancelled.", "Import Cancelled", MessageButton.OK, MessageIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is reported with its exception. importFileCreated
                        // stays false, so no staged data is processed.
                        NotifyImportError(
                            $"AlveTro could not read data from your {applicationSettingsService.PointOfSaleSystem.DisplayName} server.\n\n" +
                            $"Your existing data has not been changed.\n\n" +
                            $"Technical detail (for support): {ex.Message}",
                            $"Problem Importing {applicationSettingsService.PointOfSaleSystem.DisplayName} Data",
                            ex);
                    }
                }

                // Staged data is processed only after a reprocess was chosen or a fresh fetch
                // passed the gate.
                if (reprocessExistingFile || importFileCreated)
                {
                    if (reprocessExistingFile)
                    {
                        logger.LogInformation("Reprocessing Existing File");
                        // The result of the re-upload replaces importFileCreated, so a failed
                        // re-upload stops the processing step.
                        importFileCreated = await importExportWorker.ReprocessSprucewareNetIxvaTecFileUploadToBCPTable();
                    }

                    if (importFileCreated == true)
                    {
                        // This is the only place imported can become true, using the result of
                        // processing the uploaded BCP data.
                        imported = await ProcessBCPImportedData();
                    }
                }
            }

            // The cleanup runs after every branch above, including the no-connections and
            // cancelled paths.
            importExportWorker.OnSetSplashScreenProgress -= SplashScreenEvent_OnSetSplashScreenProgress;
            importExportWorker.OnSetSplashScreenState -= SplashScreenEvent_OnSetSplashScreenState;
            importExportWorker.OnExceptionNotify -= SplashScreenEvent_OnExceptionNotify;
            BringWindowToFront();
            HideSplashScreen();
            return imported;
        }

        /// <summary>
        /// Handles the DRAVEZA Member Retail CSV import flow.
        /// </summary>
        private async Task<bool> ImportDRAVEZAMemberRetailCSVFileAsync()
        {
            // The folder is checked before the splash is shown, so there is no splash to hide on
            // this early return.
            string applicationFolder = applicationSettingsService.GetDefaultImportPath();
            if (Directory.Exists(applicationFolder) == false)
            {
                MessageBoxService.ShowMessage($"Import File path does not exist! \n{applicationFolder}" + "\n\nPlease update in Tools/Options.", "Import Path Error", MessageButton.OK, MessageIcon.Warning);
                BringWindowToFront();                
                return false;
            }

            ShowSplashScreen();

            SetSplashScreenState("Looking for DRAVEZA Price File (mbrxxxx.csv)");
            SetSplashScreenProgress(1, 10);

            // Only one DRAVEZA Price file
            var files = Directory.GetFiles(applicationFolder, "mbr*.csv", SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage("No DRAVEZA Price File (mbrxxxx.csv) Found in Import Directory" +
                                        "\n\nPlease Place the DRAVEZA Member Retail Price File in the Import Directory",
                                        "No Files Found", MessageButton.OK, MessageIcon.Warning);

                return false;
            }

            if (files.Length > 1)
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage("Multiple DRAVEZA Price File Files Found in the Import Directory" +
                                        "\n\nPlease Import One at a Time",
                                        "Multiple Files Found", MessageButton.OK, MessageIcon.Warning);
                return false;
            }

            string file = files.First();
            SetSplashScreenState($"Found {Path.GetFileName(file)}");

            // The service gets the connection string provider, plus the splash state and progress
            // setters so it can report progress while it loads.
            AlveTro.Models.DRAVEZA.DRAVEZAImportDataResult importResult = await DRAVEZAImportService.LoadDIBCSVPriceFile(
                                                                                    connectionStringProvider, 
                                                                                    file, 
                                                                                    SetSplashScreenState, 
                                                                                    SetSplashScreenProgress);
            // Progress is reset to 0 of 0 once loading ends, whatever the outcome.
            SetSplashScreenProgress(0,0);

            if (importResult.Success)
            {
                // "N0" adds group separators, so 12345 shows as "12,345" in an English culture.
                // The 2.5-second delay keeps the message readable, and the splash stays up on
                // return.
                SetSplashScreenState($"Successfully Imported {importResult.RecordsImported:N0} Records");
                await Task.Delay(2500);
                return true;
            }

            // The result may carry no exception, in which case "Unknown error." is shown instead.
            NotifyImportError(
                "Failed to import the DRAVEZA price file.\n\n" + (importResult.Exception?.Message ?? "Unknown error."),
                "DRAVEZA Price File Import",
                importResult.Exception);

            return false;
        }
        
        /// <summary>
        /// Handles the Propello POS import.
        /// 
        /// When Propello's direct link is configured and allowed, the data comes from there;
        /// otherwise from Propello's full inventory export (.xlsx) placed in the import folder.
        /// </summary>
        private async Task<bool> ImportPropelloAsync()
        {
            // The direct link is used only when it is configured and allowed. Otherwise the
            // export file in the import folder is read.
            IPropelloConnectionService onsite = DI.Get<IPropelloConnectionService>();
            // The direct link is used only when the saved settings are configured and
            // IsPropelloDirectAllowed also agrees. Failing either check means the export file in
            // the folder is read.
            if (onsite.GetSettings().IsConfigured && IsPropelloDirectAllowed(onsite))
            {
                return await ImportPropelloFromCloudAsync(onsite);
            }

            logger.LogInformation("Propello: importing from the export file in the import folder");
            return await ImportPropelloFromImportFolderAsync();
        }

        /// <summary>
        /// Propello's export file in the import folder.
        ///
        /// Exactly one non-hidden .xlsx export is expected in the folder. The file is left in
        /// place after it has been read.
        /// </summary>
        private async Task<bool> ImportPropelloFromImportFolderAsync()
        {
            // As with DRAVEZA, a missing folder is reported before the splash opens.
            var applicationFolder = applicationSettingsService.GetDefaultImportPath();
            if (Directory.Exists(applicationFolder) == false)
            {
                MessageBoxService.ShowMessage($"Import File path does not exist! \n{applicationFolder}" + "\n\nPlease update in Tools/Options.", "Import Path Error", MessageButton.OK, MessageIcon.Warning);
                BringWindowToFront();
                return false;
            }

            ShowSplashScreen();

            SetSplashScreenState("Looking for Propello Data Files");
            SetSplashScreenProgress(1, 10);

            // Hidden .xlsx files are dropped before counting, so only visible workbooks count
            // toward the single-file rule.
            var files = Directory.GetFiles(applicationFolder, "*.xlsx", SearchOption.TopDirectoryOnly)
                .Select(x => new FileInfo(x))
                .Where(f => f.Attributes.HasFlag(System.IO.FileAttributes.Hidden) == false)
                .Select(x => x.FullName)
                .ToList();

            if (files.Count == 0)
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage(
                    $"No Propello export file was found in the import folder:\n\n{applicationFolder}" +
                    "\n\nIn Propello, run the full inventory export with all columns, save that .xlsx file into the folder above, then choose Get POS Data again." +
                    "\n\nKeep only one Propello .xlsx file in the folder at a time.",
                    "No Files Found", MessageButton.OK, MessageIcon.Warning);
                BringWindowToFront();
                return false;
            }

            if (files.Count > 1)
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage("Multiple Propello Excel Files Found in the Import Directory" +
                                        "\n\nPlease Import One at a Time",
                                        "Multiple Files Found", MessageButton.OK, MessageIcon.Warning);
                return false;
            }

            // deleteAfterSuccess is false, so the user's own export stays in the folder after it
            // is read.
            return await ImportPropelloFileAsync(files.First(), deleteAfterSuccess: false);
        }

        /// <summary>
        /// Reads one Propello export and says whether it worked.
        /// </summary>
        /// <param name="deleteAfterSuccess">
        /// Only the PC-writes-the-file path should ask for this. The user's own export stays put.
        /// </param>
        /// <param name="propelloConnected">
        /// The file was downloaded through the Propello connection, so it is this PC's copy and is
        /// removed after a successful import.
        /// </param>
        private async Task<bool> ImportPropelloFileAsync(string file, bool deleteAfterSuccess = false, bool propelloConnected = false)
        {
            ShowSplashScreen();

            SetSplashScreenState($"Found {Path.GetFileName(file)}");

            // The loader reports through the splash setters and returns a result with the record
            // count or an exception.
            PropelloImportDataResult result = await _propelloImportService.LoadPropelloExcel(
                                                                                    file,
                                                                                    SetSplashScreenState,
                                                                                    SetSplashScreenProgress);
            SetSplashScreenProgress(0, 0);

            if (result.Success)
            {
                SetSplashScreenState($"Successfully Imported {result.RecordsImported} Records");

                // The file is deleted only when one of the two flags is set. A failed delete is
                // only logged, and the import still returns true.
                if ((deleteAfterSuccess || propelloConnected) && FileExtension.TryDelete(file) == false)
                {
                    logger.LogWarning("Could not remove the downloaded Propello export {File} after import", file);
                }

                // The 2.5-second pause leaves the success message on the splash before the caller
                // goes on.
                await Task.Delay(2500);
                return true;
            }

            // On failure the splash is hidden first. Only the file name is logged, and the warning
            // explains the full inventory export the loader expects.
            HideSplashScreen();
            string reason = result.Exception?.Message ?? "Unknown error.";
            logger.LogWarning("Propello import failed for {File}: {Reason}", Path.GetFileName(file), reason);
            MessageBoxService.ShowMessage(
                reason + "\n\nThis usually means the spreadsheet is not a complete Propello inventory export. In Propello, run the full inventory export (all columns), place that single .xlsx file in the import folder, and try again.",
                "Propello Import Failed",
                MessageButton.OK,
                MessageIcon.Warning);
            BringWindowToFront();
            return false;
        }
    }
}
