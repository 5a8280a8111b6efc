/*
 * Runs the interactive "Import POS Data" command, the Epicor INFILE extraction and the per-store
 * import history for Epicor and MySQL Compass. ImportPOSDataButton gates the run: a debugger-only
 * Shift path opens a store-picker preview, a BCP format-file version check runs when BCP import is
 * on, and the shared interactive pipeline must open first. After a successful import it shows the
 * data-aging view, reloads the grid and then tells the user to run a strategy. The run shares
 * state with other members through the posImportCancelled, lastPosFetch,
 * reuseDownloadedPosFileOnce and epicorInfileFailure fields.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Services.Background;
using AlveTro.Database.Services;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Runtime.InteropServices;
using Serilog;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Media;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Reloads the main grid after a POS import.
        /// </summary>
        private async Task<bool> ReloadGridAfterImportAsync()
        {
            // Reloading is skipped when no UI is attached, when post-processing draining is
            // suppressed, or while post-update steps are still queued; a null step list counts as
            // zero. The false result tells the caller to skip the strategy notification as well.
            if (IsHeadless ||
                SuppressPostProcessingDrain ||
                (PostUpdateProcessingSteps?.Count ?? 0) > 0)
                return false;
            // Only this path returns true, so the notification in the caller is shown only after a
            // real refresh.
            await RefreshDataAsync();
            return true;
        }


        /// <summary>
        /// The count uses the N0 format, so 22140 rows show as "22,140" under an English culture; a
        /// null list shows 0.
        /// </summary>
        private void NotifyStrategyRunNeededAfterImport()
            => ShowNotification(
                "POS Data Imported",
                $"{MainTableList?.Count ?? 0:N0} items loaded. The import cleared future prices.",
                "Choose Strategy > Execute Strategy to calculate new prices.");


        /// <summary>
        /// The finally block runs on every exit after the pipeline has been opened, including the
        /// early success return, so EndInteractivePipelineAsync always pairs with a successful
        /// TryBeginInteractivePipelineAsync. The earlier returns happen before the pipeline opens
        /// and end nothing.
        /// </summary>
        public async Task ImportPOSDataButton()
        {
            // Shift with a debugger attached → open the store-pick dialog directly for fast UI iteration.
            if (Debugger.IsAttached && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                // This preview path never opens the pipeline and imports nothing.
                await PreviewStoreImportSelectionAsync();
                return;
            }
            // The BCP check shows its own error dialog, so a failure here just returns without a
            // pipeline record.
            if (applicationSettingsService.PointOfSaleSystem.UseBCPImport && !BCPVersionRequirementIsMet())
            {
                return;
            }
            // When another pipeline run cannot start, the method returns without touching the
            // import fields below.
            if (!await TryBeginInteractivePipelineAsync(BackgroundJobType.ImportPosData))
                return;
            // The outcome starts as Failed, so an exception thrown by the import still closes the
            // pipeline with "Failed.".
            var outcome = BackgroundJobState.Failed;
            // Both fields are reset before each run, so a cancel flag or fetch snapshot left from
            // a previous import can't leak into this result.
            posImportCancelled = false;
            lastPosFetch = null;
            try
            {
                // The current modifier keys are passed on, so the import can read which keys were
                // held when the button was clicked.
                if (await ImportPOSData(Keyboard.Modifiers))
                {
                    outcome = BackgroundJobState.Succeeded;
                    await ShowDataAgingViewAsync();
                    // The strategy notification follows only a real grid reload, after the
                    // data-aging view has been shown.
                    if (await ReloadGridAfterImportAsync())
                        NotifyStrategyRunNeededAfterImport();
                    return;
                }

                // A false result counts as Cancelled only when the import set posImportCancelled;
                // any other false result stays Failed.
                if (posImportCancelled) outcome = BackgroundJobState.Cancelled;
            }
            finally
            {
                // The fetched-row count is copied only when the import stored a fetch snapshot,
                // even on failure or cancel; otherwise LastRunRecordsRead keeps its previous
                // value.
                if (lastPosFetch is { } snapshot)
                    LastRunRecordsRead = snapshot.TotalRowsFetched;

                // The splash is closed before the pipeline is ended, so the status text maps
                // Succeeded to "Completed." and Cancelled to "Cancelled.", and anything else to
                // "Failed.".
                await EnsureSplashClosedAsync(nameof(ImportPOSDataButton));
                await EndInteractivePipelineAsync(BackgroundJobType.ImportPosData, outcome,
                    outcome switch { BackgroundJobState.Succeeded => "Completed.", BackgroundJobState.Cancelled => "Cancelled.", _ => "Failed." });
            }
        }


        /// <summary>
        /// Debug-only mock flow to preview/iterate on the store selection dialog
        /// without firing a real vendor download. Pulls the live <c>StoreManagerInfo</c> rows
        /// (or falls back to synthetic rows when none are eligible) and shows the
        /// dialog with <c>Shift+Click</c>.
        /// </summary>
        private async Task PreviewStoreImportSelectionAsync()
        {
            // Soft-deleted rows are filtered out in SQL; a null query result becomes an empty
            // list, so the eligibility filter below never sees null.
            var rows = await databaseService.QueryAsync<StoreManagerInfo>(
                "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL") ?? new List<StoreManagerInfo>();

            // A store is eligible only when it is not excluded and has a vendor store number.
            var eligible = rows
                .Where(x => !x.Excluded && !string.IsNullOrEmpty(x.VendorStoreNumber))
                .ToList();

            // With no eligible rows, three synthetic stores are used so the picker can still be
            // shown; an information box says so.
            if (eligible.Count == 0)
            {
                eligible = new List<StoreManagerInfo>
                {
                    new StoreManagerInfo
                    {
                        PosStoreCharOrdinal = 87,
                        PosStoreNumber = "W",
                        VendorStoreNumber = "13201",
                        LastCheckSkuDate = DateTime.Now.AddDays(-1),
                        LastCheckSkuCount = 22140,
                    },
                    new StoreManagerInfo
                    {
                        PosStoreCharOrdinal = 88,
                        PosStoreNumber = "X",
                        VendorStoreNumber = "13202",
                        LastCheckSkuDate = DateTime.Now.AddDays(-1),
                        LastCheckSkuCount = 18002,
                    },
                    new StoreManagerInfo
                    {
                        PosStoreCharOrdinal = 89,
                        PosStoreNumber = "Y",
                        VendorStoreNumber = "13990",
                        LastCheckSkuDate = DateTime.Now.AddDays(-9),
                        LastCheckSkuCount = 9540,
                    },
                };
                MessageBoxService.ShowMessage(
                    "No eligible stores found in the local StoreManagerInfo table — showing sample rows " +
                    "so you can preview the picker.",
                    "Store Import Preview (Debug)",
                    MessageButton.OK,
                    MessageIcon.Information);
            }

            // An empty selection covers both a cancelled dialog and a dialog confirmed with
            // nothing ticked.
            var selected = SelectStoresToImport(eligible);
            if (selected.Count == 0)
            {
                MessageBoxService.ShowMessage(
                    "No stores selected (cancelled, or none chosen). Nothing would be imported.",
                    "Store Import Preview (Debug)",
                    MessageButton.OK,
                    MessageIcon.Information);
                return;
            }

            var vendorLabel = applicationSettingsService.PrimaryVendorNameShort + " Store";
            // Each chosen store becomes one bullet line joined by newlines, pairing its POS store
            // number with the vendor label and vendor store number.
            var summary = string.Join("\n",
                selected.Select(s => $"   •  {s.PosStoreNumber}  →  {vendorLabel} #{s.VendorStoreNumber}"));
            MessageBoxService.ShowMessage(
                $"{selected.Count} of {eligible.Count} store(s) would be imported:\n\n{summary}",
                "Store Import Preview (Debug)",
                MessageButton.OK,
                MessageIcon.Information);
        }

        /// <summary>
        /// Returns true when BCP import may proceed: always for Epicor and MySQL Compass, otherwise
        /// only when the first line of the POS's BCP format file parses as a decimal no greater
        /// than the SQL Server base version. Each failure shows an error dialog and brings the
        /// window to the front before it returns false.
        /// </summary>
        private bool BCPVersionRequirementIsMet()
        {
            try
            {
                // Epicor and MySQL Compass imports do not require BCP
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor ||
                    applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.MySQLCompass)
                {
                    logger.LogInformation($"Checking BCP VersionRequirement Is Met not required for {applicationSettingsService.PointOfSaleSystemType}");
                    return true;
                }
                // The format-file folder is the folder of the first mapping file for this POS
                // type, or, when there is none, a subfolder named after the POS type under the
                // import file layouts path.
                var fileString = rsImportFileHelperService.MappingFilesForPOS(applicationSettingsService.PointOfSaleSystemTypeName).FirstOrDefault();
                var bcpFormatFileFolder = fileString != null ? 
                    Path.GetDirectoryName(fileString) : 
                    Path.Combine( PathHelper.PathToImportFileLayouts, applicationSettingsService.PointOfSaleSystemTypeName);
                logger.LogInformation("Checking BCP VersionRequirement Is Met for "+ (fileString ?? bcpFormatFileFolder));
                if (bcpFormatFileFolder!=null)
                {
                    // The format file is named after the POS type with "bcp.fmt" appended, so a
                    // POS type named "Acme" reads "Acmebcp.fmt".
                    var bcpFileName = Path.Combine(bcpFormatFileFolder,
                        applicationSettingsService.PointOfSaleSystemTypeName + "bcp.fmt");
                    if (File.Exists(bcpFileName))
                    {
                        var lines = File.ReadAllLines(bcpFileName);
                        if (lines.Length!=0)
                        {
                            var line = lines.First();
                            // Only the first line is read. When it parses, for example "14.0", the
                            // value is compared with the server's base version: a base of 15
                            // passes and a base of 13 shows the "GREATER than" error.
                            if (decimal.TryParse(line, out decimal dXmlVersion) || 
                                line.Contains("xml version"))
                            {
                                if (databaseService.SQLServerVersionDetails.ProductVersionBase >= dXmlVersion)
                                {
                                    return true;
                                }

                                MessageBoxService.ShowMessage(
                                    $"The BCP Format Version {dXmlVersion} is GREATER than \n" +
                                    $"the current SQL Server Version {databaseService.SQLServerVersionDetails.ProductVersionBase}! \n\n" +
                                    $"BCP Import is not possible.",
                                    "BCP Format Error",
                                    MessageButton.OK,
                                    MessageIcon.Error);
                                BringWindowToFront();
                                return false;
                            }

                            MessageBoxService.ShowMessage(
                                $"The BCP Import File VERSION is NOT FOUND!  BCP Import is not possible.",
                                "BCP Format Error",
                                MessageButton.OK,
                                MessageIcon.Error);
                            BringWindowToFront();
                            return false;
                        }

                        // This branch is reached when the format file exists but has no lines.
                        MessageBoxService.ShowMessage(
                            $"There is not BCP Map File Name!  BCP Import is not possible.",
                            "BCP Format Error",
                            MessageButton.OK,
                            MessageIcon.Error);
                        BringWindowToFront();

                        return false;
                    }

                    MessageBoxService.ShowMessage(
                        $"The BCP Import File is NOT FOUND!  BCP Import is not possible.",
                        "BCP Format Error",
                        MessageButton.OK,
                        MessageIcon.Error);
                    BringWindowToFront();
                    return false;
                }
            }
            catch (Exception)
            {

            }
            // This message is reached when an exception is caught or when no folder could be
            // found.
            MessageBoxService.ShowMessage(
                $"There is a problem with the BCP File!  BCP Import is not possible.",
                "BCP Format Error",
                MessageButton.OK,
                MessageIcon.Error);
            BringWindowToFront();
            return false;
        }
        /// <summary>
        /// Picks the Compass IN table name and returns the matching store number through the out
        /// parameter. The first conversion entry whose POS store number matches exactly (ordinal,
        /// case-sensitive) wins. Without a match, or when the list is null, the BigLittleName is
        /// used when hasBigLittle is set, otherwise the POS store number. For example, store "A"
        /// with a conversion to "12" gives "Compass_IN_12" and "12".
        /// </summary>
        private string GetCompassINTableName(EpicorStoreFactoryStoreModel storeSkuInfo,
            List<MySqlStoreConversion> pOSStoreConversionList,
            bool hasBigLittle, out string convertedStoreNumber)
        {
            logger.LogInformation("  GetCompassINTableName For Store from POSStoreConversionList:\t" + storeSkuInfo.POSStoreNumber + "\t" + storeSkuInfo.BigLittleName);
            if (pOSStoreConversionList != null)
            {
                // With duplicate conversion entries for one store, FirstOrDefault keeps the first
                // in list order.
                var pOSStoreConversion = pOSStoreConversionList.Where(x =>
                    x.POSStoreNumber.Equals(storeSkuInfo.POSStoreNumber, StringComparison.Ordinal)).FirstOrDefault();
                if (pOSStoreConversion != null)
                {
                    convertedStoreNumber = pOSStoreConversion.ConvertedStoreNumber;
                    return "Compass_IN_" + pOSStoreConversion.ConvertedStoreNumber;
                }
                else
                {
                    if (hasBigLittle)
                    {
                        convertedStoreNumber = storeSkuInfo.BigLittleName;
                        return "Compass_IN_" + storeSkuInfo.BigLittleName;
                    }
                    convertedStoreNumber = storeSkuInfo.POSStoreNumber;
                    return "Compass_IN_" + storeSkuInfo.POSStoreNumber;
                }
            }
            else
            {
                if (hasBigLittle)
                {
                    convertedStoreNumber = storeSkuInfo.BigLittleName;
                    return "Compass_IN_" + storeSkuInfo.BigLittleName;
                }
                convertedStoreNumber = storeSkuInfo.POSStoreNumber;
                return "Compass_IN_" + storeSkuInfo.POSStoreNumber;
            }
        }

        /// <summary>
        /// Records per-store import counts for an Epicor INFILE parse from the <c>Epicor</c> table.
        /// </summary>
        private async Task RecordEpicorImportProcessingAsync()
        {
            try
            {
                // Store mapping counts as on when the setting is absent, because true is the
                // default.
                var useStoreMapping = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.UseStoreMapping, true);

                // Every earlier Epicor history row is removed before the new counts are inserted,
                // so each import fully replaces the previous per-store counts.
                await databaseService.ExecuteAsync(
                    "DELETE FROM ImportProcessing WHERE POSName = 'Epicor'");

                if (useStoreMapping)
                {
                    // Both branches run the same grouped count; they differ only in how the store
                    // number is written to the history row. Rows with a null StoreNumber are left
                    // out of the counts.
                    var storeCounts = await databaseService.QueryAsync<(string StoreNumber, int RecordCount)>(
                        "SELECT StoreNumber, COUNT(*) AS RecordCount " +
                        "FROM [Epicor] " +
                        "WHERE StoreNumber IS NOT NULL " +
                        "GROUP BY StoreNumber ORDER BY StoreNumber");

                    if (storeCounts != null && storeCounts.Any())
                    {
                        foreach (var (storeNumber, recordCount) in storeCounts)
                        {
                            await databaseService.InsertAsync(new ImportProcessing
                            {
                                POSName = applicationSettingsService.PointOfSaleSystemTypeName,
                                BaseImportFileName = "Epicor",
                                CreateDate = DateTime.Now,
                                DLLName = string.Empty,
                                POSStoreNumber = storeNumber,
                                RecordsImported = recordCount
                            });
                        }

                        logger.LogInformation(
                            "Recorded Epicor INFILE import: {StoreCount} stores (mapped)",
                            storeCounts.Count);
                    }
                }
                else
                {
                    var storeCounts = await databaseService.QueryAsync<(string StoreNumber, int RecordCount)>(
                        "SELECT StoreNumber, COUNT(*) AS RecordCount " +
                        "FROM [Epicor] " +
                        "WHERE StoreNumber IS NOT NULL " +
                        "GROUP BY StoreNumber ORDER BY StoreNumber");

                    if (storeCounts != null && storeCounts.Any())
                    {
                        foreach (var (storeNumber, recordCount) in storeCounts)
                        {
                            // Single-character store IDs are recorded by their display label.
                            var displayNumber = storeNumber.Length == 1
                                ? PosStoreCharHelper.ToDisplayLabel(storeNumber[0])
                                : storeNumber;
                            await databaseService.InsertAsync(new ImportProcessing
                            {
                                POSName = applicationSettingsService.PointOfSaleSystemTypeName,
                                BaseImportFileName = "Epicor",
                                CreateDate = DateTime.Now,
                                DLLName = string.Empty,
                                POSStoreNumber = displayNumber,
                                RecordsImported = recordCount
                            });
                        }

                        logger.LogInformation(
                            "Recorded Epicor INFILE import: {StoreCount} stores (unmapped)",
                            storeCounts.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and swallowed, so a history error never fails
                // the import that called this method.
                logger.LogWarning(ex, "Failed to record Epicor import processing history");
            }
        }

        /// <summary>
        /// Records per-store import counts for a MySQL Compass Epicor import. Uses the single
        /// main table (counted per store) when it exists, otherwise the per-store
        /// <c>Epicor_{Store}_mainTable</c> counts.
        /// </summary>
        private async Task RecordMySqlCompassImportProcessingAsync()
        {
            try
            {
                // Only stores that are not soft-deleted, not excluded and have a vendor store
                // number are recorded; a null view-model list behaves like an empty one and
                // returns before any delete.
                var stores = ProcessMySqlStoreManagerInfoViewModels?
                    .Where(s => !s.DeleteDate.HasValue &&
                                !s.Excluded &&
                                !string.IsNullOrEmpty(s.VendorStoreNumber))
                    .ToList();

                if (stores == null || stores.Count == 0)
                    return;

                // OfType<string> drops null entries, so only non-null vendor store numbers reach
                // the delete parameter.
                var storeNumbers = stores
                    .Select(s => s.VendorStoreNumber)
                    .OfType<string>()
                    .ToList();

                // Only history rows for this POS and these stores are deleted, so rows for other
                // stores survive the refresh.
                await databaseService.ExecuteAsync(
                    "DELETE FROM ImportProcessing WHERE POSName = @pos AND POSStoreNumber IN @stores",
                    new
                    {
                        pos = applicationSettingsService.PointOfSaleSystemTypeName,
                        stores = storeNumbers
                    });

                var recordedCount = 0;
                // The single main table is used only when that mode is on and the table actually
                // exists; otherwise the per-store tables are counted.
                var singleTable = databaseService.UseSingleMainTable &&
                                  await databaseService.TableExistsAsync(databaseService.SingleMainTableName);

                foreach (var store in stores)
                {
                    int recordCount;
                    // In single-table mode a store's count is keyed by its EffectiveStoreKey and
                    // limited by the grain-scope SQL filter; a null result becomes 0.
                    if (singleTable)
                    {
                        recordCount = await databaseService.QueryFirstOrDefaultAsync<int?>(
                            $"SELECT COUNT(*) FROM [{databaseService.SingleMainTableName}] WHERE StoreNumber = @Store AND {SingleMainTablePolicy.GrainScopeSql()}",
                            new { Store = store.EffectiveStoreKey }) ?? 0;
                    }
                    else
                    {
                        // The per-store table is named from the vendor store number, so vendor
                        // store "13201" reads "Epicor_13201_mainTable"; stores without that table
                        // get no history row.
                        var mainTableName = $"Epicor_{store.VendorStoreNumber}_mainTable";
                        if (!await databaseService.TableExistsAsync(mainTableName))
                            continue;

                        // Any "]" in the name is doubled so the bracket-quoted identifier stays
                        // one name.
                        recordCount = await databaseService.QueryFirstOrDefaultAsync<int?>(
                            $"SELECT COUNT(*) FROM [{mainTableName.Replace("]", "]]")}]") ?? 0;
                    }

                    await databaseService.InsertAsync(new ImportProcessing
                    {
                        POSName = applicationSettingsService.PointOfSaleSystemTypeName,
                        BaseImportFileName = "MySQL Compass",
                        CreateDate = DateTime.Now,
                        DLLName = string.Empty,
                        POSStoreNumber = store.VendorStoreNumber ?? string.Empty,
                        RecordsImported = recordCount
                    });

                    // Only inserted rows are counted, so the log shows fewer stores than selected
                    // when per-store tables were skipped.
                    recordedCount++;
                }

                logger.LogInformation(
                    "Recorded MySQL Compass import: {StoreCount} stores from mainTables",
                    recordedCount);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to record MySQL Compass import processing history");
            }
        }

        /// <summary>
        /// Reads and clears the one-shot reuse flag, so only the next re-import prompt is answered
        /// Yes automatically; later prompts ask the user again.
        /// </summary>
        private bool ConsumeReuseDownloadedPosFile()
        {
            var reuse = reuseDownloadedPosFileOnce;
            reuseDownloadedPosFileOnce = false;
            return reuse;
        }

        /// <summary>
        /// Drives the Epicor INFILE extraction under a splash screen and returns whether the data
        /// file was obtained and processed. On success it records per-store history including
        /// unmapped stores; on failure it stores the extractor's error in epicorInfileFailureReason
        /// and epicorInfileFailure for the caller to show.
        /// </summary>
        private async Task<bool> ImportEpicorDataINFILEAsync()
        {
            ShowSplashScreen();
            logger.LogInformation("Beginning " + MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
            try
            {
                SetSplashScreenState($"Extracting POS Data");
                SetSplashScreenProgress(1, 2);

                var epicorExtractor = DI.Get<IEpicorFTPFileExtractorService>();
                // A missing extractor is logged and returns false without setting a failure
                // reason.
                if (epicorExtractor == null)
                {
                    logger.LogError("Failed to resolve IEpicorFTPFileExtractorService from DI container");
                    return false;
                }
                epicorExtractor.Initialize(ShowSplashScreen, SetSplashScreenState, SetSplashScreenProgress);
                // The extractor calls back here for stores that have no vendor number yet.
                epicorExtractor.PromptForNewStoreVendorNumber = (ordinal, count) =>
                {
                    // A count of zero or less is passed as null, so the prompt shows no record
                    // count rather than 0.
                    int? displayCount = count <= 0 ? (int?)null : count;
                    return PromptForNewEpicorStoreVendorNumber(ordinal, displayCount, "INFILE");
                };
                // The pending reuse flag short-circuits the question, so the dialog appears only
                // when no reuse was requested.
                epicorExtractor.ConfirmReimportExistingINDecoded = () => Task.FromResult(
                    ConsumeReuseDownloadedPosFile() ||
                    MessageBoxService.ShowMessage(
                        "An existing INdecoded file was found.\n\nWould you like to re-import this file instead of downloading from FTP?",
                        "Re-Import Epicor Data",
                        MessageButton.YesNo,
                        MessageIcon.Question) == MessageResult.Yes);

                var ftpServerAddress = applicationSettingsService.GetValue<string>(ApplicationSettingKey.EpicorFTPServerAddress, string.Empty);
                var ftpUserName = applicationSettingsService.GetValue<string>(ApplicationSettingKey.EpicorFTPUserName, string.Empty);
                var ftpPassword = applicationSettingsService.GetValue<string>(ApplicationSettingKey.EpicorFTPPassword, string.Empty);

                Task<bool> dataFileTask;
                // FTP is used only when address, user name and password are all non-empty; any
                // empty value falls through to the local INdecoded file.
                var hasFtpCredentials = !string.IsNullOrEmpty(ftpServerAddress) &&
                    !string.IsNullOrEmpty(ftpUserName) &&
                    !string.IsNullOrEmpty(ftpPassword);

                if (hasFtpCredentials)
                {
                    dataFileTask = epicorExtractor.GetINDataFileAsync(ftpServerAddress, ftpUserName, ftpPassword);
                }
                else if (epicorExtractor.HasExistingINDecodedFile())
                {
                    logger.LogInformation("FTP credentials not configured — processing existing INdecoded file.");
                    // The same extractor call is made with the incomplete credentials; the
                    // existing file check above is what lets this path go on without FTP.
                    dataFileTask = epicorExtractor.GetINDataFileAsync(ftpServerAddress ?? string.Empty, ftpUserName ?? string.Empty, ftpPassword ?? string.Empty);
                }
                else
                {
                    logger.LogWarning("Epicor Import Failed - FTP configuration values are empty. Configure FTP settings in Tools > Options > Connections");
                    // With no credentials and no local file, the reason is set for the caller and
                    // false is returned without calling the extractor.
                    epicorInfileFailureReason =
                        "The Epicor FTP settings are not configured.\n\n" +
                        "Enter the server address and credentials in Tools > Options > Epicor, " +
                        "then use Troubleshoot Connection to test them.";
                    return false;
                }

                var dataFileResult = await dataFileTask;

                // History is written only after a successful extraction, passing the store
                // ordinals the extractor could not map.
                if (dataFileResult)
                {
                    // Record per-store history, including unmapped stores.
                    await RecordEpicorInfileStoreHistoryAsync(epicorExtractor.LastUnmappedStoreOrdinals);
                }
                else
                {
                    // Both failure fields are copied from the extractor's last run, so they
                    // describe this attempt.
                    epicorInfileFailureReason = epicorExtractor.LastImportError;
                    epicorInfileFailure = epicorExtractor.LastImportFailure;
                }

                return dataFileResult;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                return false;
            }
            finally
            {
                // The splash is hidden on every exit, including the early returns and the
                // exception path.
                HideSplashScreen();
            }
        }

        /// <summary>
        /// Decides whether raw MySQL data should be exported on this run and returns that flag with
        /// the export folder path. Export stays on only when the setting is on, the stored
        /// blob-download time is still in the future, and the folder could be prepared.
        /// </summary>
        private async Task<ExportMySqlRawDataResponse> GetExportMySqlRawData()
        {
            var exportMySqlRawDataResponse = new ExportMySqlRawDataResponse()
            {
                ExportMySqlRawData = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.ExportMySqlRawData, false)
            };
            // A missing stored time defaults to six hours ahead, so the first run counts as being
            // inside the window.
            var blobDownloadedDate =
                await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BlobDownloadedDateTime,
                    DateTime.Now.AddHours(6));
            // Each call moves the stored time to six hours after now, before the comparison below
            // uses the value read earlier. For example, a call at 09:00 stores 15:00; a call at
            // 14:00 still exports, while one at 16:00 does not.
            applicationSettingsService.SetValue(ApplicationSettingKey.BlobDownloadedDateTime,
                (DateTime.Now.AddHours(6)).ToString());

            exportMySqlRawDataResponse.Path = PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath
                (LorraBexApplicationType.ApplicationData, "MySql");
            // Both conditions must hold; otherwise the flag is forced off and the folder is left
            // as it is.
            if (exportMySqlRawDataResponse.ExportMySqlRawData &&
                blobDownloadedDate > DateTime.Now)
            {
                try
                {
                    // The folder is created if missing, and its top-level files are deleted so the
                    // export starts from an empty folder; subfolders are left alone.
                    Directory.CreateDirectory(exportMySqlRawDataResponse.Path);
                    var files = Directory.GetFiles(exportMySqlRawDataResponse.Path);
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception)
                {

                    // Any file-system error turns the export off instead of failing the caller.
                    exportMySqlRawDataResponse.ExportMySqlRawData = false;
                }
            }
            else
            {
                exportMySqlRawDataResponse.ExportMySqlRawData = false;
            }

            return exportMySqlRawDataResponse;
        }
    }
}
