/*
 * Imports Epicor Compass inventory from MySQL into the local SQL Server Compass_IN and Compass_INX
 * tables, one store at a time, with splash-screen progress. The import checks the MySQL settings
 * and tests the connection first, then reconciles the store list, reloads the eligible stores and
 * rebuilds the target tables before it opens one shared Compass connection for all stores. After
 * the import it can start a background pass, throttled to once a week, that removes deleted SKUs.
 * It then logs how the local row count compares with the SKU counts MySQL last reported. A
 * separate helper probes the server's TCP port and lets the connection go ahead whenever the probe
 * cannot run. Two Falcon import methods pass this view model's splash-screen setters to the Falcon
 * import service.
 */
using System.Data;
using System.Diagnostics;
using DevExpress.Data.Filtering;
using DevExpress.LookAndFeel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Utils.Drawing;
using DevExpress.XtraBars.FluentDesignSystem;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrintingLinks;
using DevExpress.XtraReports.UI;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.ComponentLicensing;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Ftp;
using Dapper;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.SQLScripts;
using AlveTro.Services;
using AlveTro.ViewModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MySqlConnector;
using Newtonsoft.Json;
using Renci.SshNet.Common;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Result = AlveTro.Common.Models.Result;
using TimeSpan = System.TimeSpan;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Returns true only when every store import finishes and the row-count check runs without
    /// throwing. Failures in the pre-checks return false early with a notification, table-setup
    /// failures notify the user, and failures during the per-store loop are only logged. Passing
    /// Shift, or holding it when the caller passes nothing, lets the user choose which stores to
    /// import.
    /// </summary>
    async Task<bool> ImportEpicorDataUsingMySqlImportManagerAsync(ModifierKeys? modifierKeys = null)
    {
        // When a debugger is attached the import is refused outright, so none of the later
        // Debugger.IsAttached checks in this method can ever be true.
        if (Debugger.IsAttached)
        {
            ShowNotification("Import Not Available in Debugger Mode",
                "MySQL Import Manager cannot run while the debugger is attached.", string.Empty);
            return false;
        }

        // Re-read live settings — the snapshot captured at construction is stale if the
        // user changed MySQL configuration without restarting.
        if (!mySqlConnectionDetail.UseMySqlCompass || string.IsNullOrWhiteSpace(mySqlConnectionDetail.Server))
        {
            ShowNotification("MySQL Not Configured",
                "No MySQL connection is configured.",
                "Configure MySQL settings in Tools > Options.");
            return false;
        }

        // Pre-flight connection test — avoids the 30s+ connector timeout when the server is unreachable
        // (e.g. persisted server name that no longer resolves). Pass the live connection string so a user-
        // fixed value in Options isn't masked by the startup snapshot.
        var preflight = await localNetworkService.TestMySqlConnectionAsync(mySqlConnectionDetail.MySqlConnectionString);
        // If the pre-flight fails, no splash screen has been shown yet and no tables have been
        // touched, so returning here leaves nothing to undo.
        if (!preflight.IsSuccess)
        {
            // The message falls back in order: the service's actionable message, then the first
            // exception's message, then a fixed text.
            var errorText = preflight.Value?.ActionableMessage
                            ?? preflight.Exceptions?.FirstOrDefault()?.Message
                            ?? "Connection test failed.";
            logger.LogWarning("MySQL pre-flight connection test failed before import: {Error}", errorText);
            ShowNotification("MySQL Connection Failed",
                "Cannot connect to the MySQL/Compass server.", errorText);
            return false;
        }

        // The splash stays up during reconciliation and the store query, and is hidden only if the
        // Shift store picker opens.
        ShowSplashScreen();
        SetSplashScreenState("Preparing to Import MySql Data");

        // Run reconciliation BEFORE reading the SQL Server store table so any newly-created
        // stores get the correct POS-prefix flag and store key persisted before we read them.
        await ReconcileStoreManagerWithMySqlAsync(importAllEpicorStoreNumbers: true);

        // Only rows without a DeleteDate are read, and a null query result becomes an empty list,
        // so the counts logged below never throw.
        var mySqlStoreManagerInfoViewModels = (await databaseService.QueryAsync<StoreManagerInfo>("SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL")
            ?? []).ToList();

        // The modifiers are read here when the caller passed none, so Shift must be held at this
        // moment. The comparison below needs an exact match, so Ctrl+Shift does not open the
        // picker.
        modifierKeys ??= Keyboard.Modifiers;
        // Stores marked Excluded and stores with an empty EffectiveStoreKey are dropped before any
        // import.
        var mySqlStoreManagerInfoViewModelsSortedAndFiltered = mySqlStoreManagerInfoViewModels
            .Where(x => !x.Excluded && x.EffectiveStoreKey.Length > 0).ToList();

        if (modifierKeys == ModifierKeys.Shift)
        {
            // The splash is hidden so the store-selection dialog is visible. An empty selection
            // cancels the whole import.
            HideSplashScreen();
            mySqlStoreManagerInfoViewModelsSortedAndFiltered = SelectStoresToImport(mySqlStoreManagerInfoViewModelsSortedAndFiltered);
            if (mySqlStoreManagerInfoViewModelsSortedAndFiltered.Count == 0) return false;

            // The picker's result is filtered again. For example, if it returns stores with keys
            // 101 and 99999, only 101 is kept, and excluded stores are removed the same way.
            if (mySqlStoreManagerInfoViewModelsSortedAndFiltered.Any(x => x.Excluded || x.EffectiveStoreKey == "99999"))
            {
                mySqlStoreManagerInfoViewModelsSortedAndFiltered = mySqlStoreManagerInfoViewModelsSortedAndFiltered
                    .Where(x => !x.Excluded && x.EffectiveStoreKey != "99999").ToList();
            }

            // The chosen stores are kept on the view model, but only in the Shift path.
            ProcessMySqlStoreManagerInfoViewModels = mySqlStoreManagerInfoViewModelsSortedAndFiltered;
        }

        // Stays false until the whole inner try block completes, so any caught exception makes the
        // method return false.
        var success = false;
        logger.LogInformation($"Beginning " + MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
        logger.LogInformation($"MySQL Import Manager: {mySqlStoreManagerInfoViewModels.Count} total stores, " +
                              $"{mySqlStoreManagerInfoViewModelsSortedAndFiltered.Count} eligible for import " +
                              $"(non-deleted, non-excluded, with a resolvable store key)");
        if (mySqlStoreManagerInfoViewModelsSortedAndFiltered.Count == 0)
        {
            logger.LogWarning("No eligible stores found for MySQL import — all stores are either deleted, excluded, " +
                              "or have neither a vendor store number nor a POS store number");
        }

        var importProcessingViewModels = (await databaseService
            .QueryAsync<ImportProcessing>("Select * FROM ImportProcessing") 
            ?? []).ToList();

        // The raw-export data is fetched once and handed to every store import in the loop.
        var exportMySqlRawDataResponse = await GetExportMySqlRawData();

        // The using declaration disposes the connection when the method exits, including on the
        // early return after an empty store selection.
        using var compassConnection = connectionFactory.CreateConnection(mySqlConnectionDetail.MySqlConnectionString);

        try
        {
            ShowSplashScreen();
            // Because singleTable is set here, the pattern-based drops and ImportMySqlSingleTable
            // run for every store.
            var singleTable = true;
            if (singleTable)
            {
                // Old tables are dropped by LIKE pattern before Compass_IN and Compass_INX are
                // created again below.
                await DropOldTablesIfLikeExistAsync("Compass_IN_%");
                await DropOldTablesIfLikeExistAsync("Compass_INX_%");
            }
            else
            {
                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL("Compass_IN"));
                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL("Compass_INX"));
            }

            // The create scripts run after the drops, so both tables exist before the first store
            // import writes to them.
            await databaseService.ExecuteDatabaseScriptAsync(DatabaseScripts.CreateScript_Compass_IN("Compass_IN"));
            await databaseService.ExecuteDatabaseScriptAsync(DatabaseScripts.CreateScript_Compass_INX("Compass_INX"));
            // Cover Compass_IN tables already created by Epicor before the index script was added.
            await databaseService.ExecuteAsync(@"
                    IF COL_LENGTH('[Compass_IN]', 'in_store') IS NOT NULL
                    AND NOT EXISTS (
                        SELECT 1 FROM sys.indexes
                        WHERE name = 'RSIX_Compass_IN_store_item'
                          AND object_id = OBJECT_ID('[Compass_IN]'))
                        CREATE NONCLUSTERED INDEX [RSIX_Compass_IN_store_item]
                            ON [Compass_IN] ([in_store], [in_item_number])");

            // The index statement above is guarded by a column check and a sys.indexes lookup, so
            // it can run on every import without failing.
            logger.LogInformation("Ensured Compass_IN and Compass_INX tables exist before MySQL import");

            try
            {
                if (!Debugger.IsAttached) await compassConnection.OpenAsync();

                SetSplashScreenState("Connected to Compass Database Successfully");
                logger.LogInformation($"MySQL import starting: {mySqlStoreManagerInfoViewModelsSortedAndFiltered.Count} store(s) to process");

                var totalCount = mySqlStoreManagerInfoViewModelsSortedAndFiltered.Count;
                foreach (var item in mySqlStoreManagerInfoViewModelsSortedAndFiltered)
                {
                    // The position in the filtered list drives both the splash bar and the log
                    // tag. For example, the third of ten stores has index 2 and gets "[3 of 10]".
                    var index = mySqlStoreManagerInfoViewModelsSortedAndFiltered.IndexOf(item);
                    SetSplashScreenProgress(index, totalCount);
                    var progress = $"[{index + 1} of {totalCount}]";

                    // All stores share the one open compassConnection, and each import receives
                    // the full list along with its own position in it.
                    if (singleTable)
                        await ImportMySqlSingleTable(mySqlStoreManagerInfoViewModelsSortedAndFiltered,
                            exportMySqlRawDataResponse, compassConnection, item, progress, index, totalCount);
                    else
                        await ImportMySqlMultiTable(mySqlStoreManagerInfoViewModelsSortedAndFiltered,
                            exportMySqlRawDataResponse, compassConnection, item, progress, index, totalCount);
                }

                // Background SKU reconciliation — runs after import completes so the splash
                // screen is not blocked. Removes SKUs present locally but absent from the
                // current Epicor import, handling renumbered stores automatically.
                // Throttled to once per 7 days — variance between daily snapshots is small enough
                // that weekly reconciliation catches drift without burning cycles. The setting is
                // persisted under ApplicationSettingKey.SKULastReconciledDate.
                var reconcileEnabled = await applicationSettingsService.GetValueAsync<bool>(
                    ApplicationSettingKey.SKUReconcileEnabled, true);
                // Reconciliation can be turned off with the SKUReconcileEnabled setting, which
                // defaults to enabled when it is missing.
                if (reconcileEnabled && !Debugger.IsAttached)
                {
                    const int skuReconcileThrottleDays = 7;
                    var lastReconciled = await applicationSettingsService.GetValueAsync<string>(
                        ApplicationSettingKey.SKULastReconciledDate, string.Empty);
                    // A run is due when the stored date is missing or cannot be parsed, or when at
                    // least 7 days have passed. For example, a last run 8 days ago gives 8 >= 7,
                    // so it runs, while 6.5 days does not.
                    var dueForReconcile = !DateTime.TryParse(lastReconciled, out var lastReconciledDate)
                        || (DateTime.Now - lastReconciledDate).TotalDays >= skuReconcileThrottleDays;

                    if (dueForReconcile)
                    {
                        // The vendor filter SQL, the connection string and the store tuples are
                        // all built before Task.Run, so the background work uses this snapshot and
                        // not live view-model state.
                        var vendorWhereSql = await epicorStoreNumberService.GetMySqlPipedVendorWhereSqlAsync("AND", "in");
                        var connectionString = mySqlConnectionDetail.MySqlConnectionString;
                        // Stores without an EpicorStoreChar are skipped, because reconciliation
                        // looks up SKUs by that character.
                        var stores = mySqlStoreManagerInfoViewModelsSortedAndFiltered
                            .Where(s => s.EpicorStoreChar.HasValue)
                            .Select(s => (s.VendorStoreNumber, s.EpicorStoreChar!.Value))
                            .ToList();

                        // The task is fire-and-forget: the method returns without awaiting it, and
                        // its errors only reach the log. It opens its own connection, separate
                        // from compassConnection, and can be stopped through reconcileCts.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                using var bgConnection = connectionFactory.CreateConnection(connectionString);
                                await bgConnection.OpenAsync(reconcileCts.Token);
                                foreach (var (vendorStoreNumber, storeChar) in stores)
                                {
                                    var removed = await mySqlCompassLocalDataService
                                        .ReconcileDeletedSkusAsync(bgConnection, storeChar, vendorWhereSql,
                                            "Compass_IN", reconcileCts.Token);
                                    if (removed > 0)
                                        logger.LogInformation(
                                            $"Reconciled {removed} deleted SKUs from Compass_IN for store {vendorStoreNumber}");
                                }

                                // The timestamp is stored in round-trip "O" format only after
                                // every store finishes, so a cancelled or failed run stays due for
                                // next time.
                                await applicationSettingsService.SetValueAsync(
                                    ApplicationSettingKey.SKULastReconciledDate,
                                    DateTime.Now.ToString("O"));

                                logger.LogInformation("Background SKU reconciliation completed successfully");
                            }
                            catch (OperationCanceledException)
                            {
                                logger.LogInformation("Background SKU reconciliation was cancelled");
                            }
                            catch (Exception rEx)
                            {
                                logger.LogWarning(rEx, "Background SKU reconciliation failed: {Message}", rEx.Message);
                            }
                        });
                    }
                    else
                    {
                        // This branch runs only when TryParse succeeded, so lastReconciledDate
                        // holds the parsed value.
                        logger.LogInformation(
                            $"Skipping SKU reconciliation — last run was {lastReconciledDate:yyyy-MM-dd}");
                    }
                }

                // Summary diagnostic: confirm expected vs actual row count in the import table
                var compassCount = await databaseService.QueryFirstOrDefaultAsync<int>(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Compass_IN'") > 0
                    ? await databaseService.QueryFirstOrDefaultAsync<int>("SELECT COUNT(*) FROM [Compass_IN]")
                    : 0;
                // Stores with no LastCheckSkuCount add 0, so the expected total can be less than
                // the true number of SKUs.
                var expectedTotal = mySqlStoreManagerInfoViewModelsSortedAndFiltered.Sum(s => s.LastCheckSkuCount ?? 0);
                logger.LogInformation(
                    $"MySQL import complete: Compass_IN has {compassCount:N0} rows after import " +
                    $"(MySQL has {expectedTotal:N0} SKUs across {mySqlStoreManagerInfoViewModelsSortedAndFiltered.Count} store(s))");
                // A result of 0 rows is only a warning. Otherwise an error is logged when the rows
                // fall below a tenth of the expected count (integer division): with 50,000
                // expected, 4,000 rows is below 5,000 and logs the error.
                if (compassCount == 0)
                {
                    logger.LogWarning("Compass_IN is empty after MySQL import — mainTable will have no data");
                }
                else if (expectedTotal > 0 && compassCount < expectedTotal / 10)
                {
                    // Compass_IN has far fewer rows than expected — likely caused by a SQL Express upgrade
                    // that recreated the table.
                    logger.LogError("Compass_IN has only {CompassCount:N0} rows but MySQL reports {MySqlCount:N0} SKUs — import may be incomplete. This can happen after a SQL Express upgrade when the Compass_IN table is recreated. Re-importing data should resolve this.",
                        compassCount, expectedTotal);
                }

                success = true;
                if (!Debugger.IsAttached) compassConnection.Close();
            }
            catch (Exception ex)
            {
                // Only logged here: the user gets no notification for a failure during the store
                // loop, and the method returns false.
                logger.LogError(ex, "Error 3000 Processing from MySql ");
            }
        }
        catch (Exception ex)
        {
            // Errors from dropping or creating the tables land here, and this is the only catch
            // that notifies the user.
            NotifyImportError("Connection to Epicor Compass failed.\n\nCheck the connection, and contact support if the issue continues.",
                "Connection Error", ex);
            logger.LogError(ex, "Error 3000 from MySql ");
        }

        // Closing here also covers the paths where the inner catch or the outer catch ran.
        if (!Debugger.IsAttached) compassConnection.Close();
        return success;
    }

    /// <summary>
    /// Falcon file import — delegates to the Falcon import service with
    /// this ViewModel's splash screen setter methods wired in as callbacks.
    /// </summary>
    Task<global::AlveTro.Common.Models.Result<int>> ImportFalconExcelToStoreAsync(string excelFilePath)
        => falconImportService.ImportFalconExcelToStoreAsync(
            excelFilePath,
            SetSplashScreenState,
            (progress, max) => SetSplashScreenProgress(progress, max));

    /// <summary>
    /// Falcon CSV import — delegates to the Falcon import service with
    /// this ViewModel's splash screen setter methods wired in as callbacks.
    /// </summary>
    Task<global::AlveTro.Common.Models.Result<int>> ImportFalconCsvToStoreAsync(string csvFilePath)
        => falconImportService.ImportFalconCsvToStoreAsync(
            csvFilePath,
            SetSplashScreenState,
            (progress, max) => SetSplashScreenProgress(progress, max));

    /// <summary>
    /// TCP-probes the configured Compass MySQL server before an import attempts to connect, so
    /// an unreachable/VPN-down server yields a clear "couldn't reach server" message instead of
    /// a long MySqlConnector timeout. Returns true when the server answers, or when the host
    /// can't be parsed / the probe itself throws (never blocks a potentially-good connection
    /// over a pre-flight failure).
    /// </summary>
    private async Task<bool> CompassServerIsReachableAsync()
    {
        try
        {
            // The host and port come from the live connection string, not a copy captured earlier.
            var builder = new MySqlConnectionStringBuilder(mySqlConnectionDetail.MySqlConnectionString);
            // With no server name there is nothing to probe, so the normal connection attempt is
            // left to fail on its own.
            if (string.IsNullOrWhiteSpace(builder.Server)) return true;

            var networkReachability = DI.Get<INetworkReachabilityService>();
            // A port of 0 in the connection string means none was set, so the MySQL default of
            // 3306 is used.
            var port = builder.Port > 0 ? (int)builder.Port : 3306;
            if (await networkReachability.IsPortOpenAsync(builder.Server, port, 3000))
                return true;

            logger.LogWarning("Compass MySQL server {Host}:{Port} unreachable — not attempting to connect",
                builder.Server, port);
            NotifyImportError(PosConnectionMessages.Unreachable("Epicor Compass", builder.Server, port, 3),
                "Import POS Data", null);
            // The freshness display is forced to refresh after the error, so it reflects the
            // failed attempt.
            await UpdatePosDataFreshnessDisplayAsync(force: true);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Compass reachability pre-flight could not run; attempting the connection anyway");
            // A probe that throws counts as reachable, so a problem in the pre-flight itself never
            // blocks the import.
            return true;
        }
    }
}
