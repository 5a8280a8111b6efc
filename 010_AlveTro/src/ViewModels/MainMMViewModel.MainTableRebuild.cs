/*
 * Rebuilds the application's main item tables and resets the related UI, as one part of the main
 * window's view model. RebuildAllData is the full reset: it clears selections, rebuilds indexes,
 * queues post-update steps and runs them, with a splash screen showing progress.
 * RebuildMainTablesAsync picks one build path by POS system, vendor type and database flags. Each
 * path follows the same order: optionally clear the shared main table, build the vendor data view
 * for DRAVEZA-catalog vendors, run the import, re-add manual catalog items, then adjust the
 * post-update step queue. A narrower variant serves the multi-to-single mode switch, and a helper
 * resets a single selection box by name.
 */
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Services;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.DataImport.Helpers;
using AlveTro.Database.Models;
using AlveTro.Extensions;
using AlveTro.Ftp;
using AlveTro.Models;
using AlveTro.ValreTra.UserControls;
using AlveTro.Services;
using AlveTro.Views;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Velopack;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        #region Construction
        /// <summary>
        /// Raises change notifications for every menu- and mode-dependent property in one call, so
        /// bindings re-read values that depend on the current vendor, POS system, license and demo
        /// state after any of these change.
        /// </summary>
        private async Task RaiseMenuItemVisibilityAsync()
        {
            RaisePropertiesChanged(nameof(MainTableColumns),
                nameof(POSDataMenuText),
                nameof(UseMySqlCompass),
                nameof(POSStoreNumberMatchUpText),
                nameof(POSStoreNumberMatchUpIsVisible),
                nameof(SybefenZoneStoreMatchUpIsVisible),
                nameof(VendorDataMenuText),
                nameof(ResetVendorDataMenuText),
                nameof(VendorDataMenuVendorId),
                nameof(VendorDataMenuGlyph),
                nameof(VendorIsVelleRex),
                nameof(UseMySqlBigLittleReplacement),
                nameof(VendorIsTorlaTec),
                nameof(ShowManageMailboxData),
                nameof(ShowRebuildGroupsCommand),
                nameof(SubmitsBatchesToDRAVEZAMailbox),
                nameof(DRAVEZAConversionMenuIsVisible),
                nameof(POSSystemIsSyrelin),
                nameof(SyrelinLoadStoreGroupsVisible),
                nameof(UseStoreGrouping),
                nameof(EnhancementsMenuVisible),
                nameof(IsSupportMachine),
                nameof(CanImportPOSData),
                nameof(CanRebuildData),
                nameof(CanImportPOSDataButton),
                nameof(ShowMigrateDRAVEZAMailboxes),
                nameof(ShowGroupSkuDetailInMenu),
                nameof(FtpFilesImportVisible),
                nameof(FtpFilesExportVisible),
                nameof(DatabaseMenuItems),
                nameof(ServerMenuItems),
                nameof(ShowDatabaseMenuItems),
                nameof(ShowServerMenuItems),
                nameof(FuturePricePanel),
                nameof(WindowTitle),
                nameof(IsDemoMode),
                nameof(IsNotDemoMode),
                nameof(CanShowUpdateCloudDemoDatabase),
                nameof(IsSupportChatAvailable),
                nameof(IsDemoLicense));

            // The chat panel is closed when chat is no longer available, so it cannot stay open
            // after a settings change turns support chat off.
            if (!IsSupportChatAvailable)
                IsSupportChatOpen = false;

            // Database menu items are recomputed last, after the notifications above have been
            // raised.
            await SetDatabaseMenuItems();
        }

        #endregion

        #region Command Methods
        /// <summary>
        /// Returns an empty string on success, on the guarded vendor/POS/store combination and when
        /// an exception is caught; it returns a "No ... Vendor Data!" message only when
        /// HasVendorDataAsync reports no vendor data.
        /// </summary>
        private async Task<string> RebuildAllData()
        {
            // All three conditions must hold: Sybefen as primary vendor, Epicor as POS, and store
            // number "297". For that setup the method tells the user and returns before any splash
            // or database work.
            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor && applicationSettingsService.StoreNumber.Equals("297"))
            {
                // The splash is hidden before the modal message box, so the message is not covered
                // by it.
                HideSplashScreen();
                MessageBoxService.ShowMessage("This Database is set to use the AlveTro Data Service.  \n\nRebuilding MainTables happens automatically.", "AlveTro Data Service", MessageButton.OK, MessageIcon.Warning);
                return string.Empty;
            }

            // Progress is reported on a scale of 10; this method itself reports steps 1 to 3.
            ShowSplashScreenImmediate("Resetting All Data");
            EnableSplashScreenCancel("data rebuild");

            SetSplashScreenProgress(1, 10);

            string returnValue = string.Empty;

            try
            {
                // Nothing is reset or rebuilt unless vendor data exists; the else branch only
                // notifies the user and sets the return message.
                bool hasVendorData = await HasVendorDataAsync();
                if (hasVendorData)
                {
                    // Selection controls are reset both before the database work and again at step
                    // 3, around the index rebuild and import-table creation.
                    ResetAllSelectionControls();

                    SetSplashScreenState("Rebuilding Internal Database");
                    SetSplashScreenProgress(2, 10);

                    // Clear TimedOption
                    databaseService.Execute("DELETE FROM [GlobalFileConfig] WHERE [Name] = 'TimedOption';");

                    // The indexes are dropped and rebuilt first, and then the import processing
                    // table is created. Both are awaited in turn, so later steps see the new
                    // schema.
                    await DropAndRebuildIndexesAsync();

                    await databaseService.ExecuteAsync(MeltaNex.CreateImportProcessingTable());

                    SetSplashScreenState("Clearing Selection Controls");
                    SetSplashScreenProgress(3, 10);

                    ResetAllSelectionControls();

                    // Assigning an empty collection clears the bound main table list, so the grid
                    // holds no stale rows while the rebuild runs.
                    MainTableList = [];

                    // Steps are queued with AddRemoveType.Add here and in the block below, and
                    // they are in place before ProcessStepsAfterPopulateMainDataset is awaited at
                    // the end of this branch.
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildDefaultGroups, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.MarkFutureItems, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));

                    // UsePOSMainTable is evaluated for the configured store number. Only
                    // POS-main-table setups get the exclusion, zero-cost and description steps.
                    if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                    {
                        // KPOS360 and Syrelin are left out of the description rebuild queued
                        // here.
                        if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.KPOS360 && applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.SyreLin)
                        {
                            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildMainTableDescriptions, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        }

                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.InsertExclusions, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.IgnoreZeroCostItems, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.MarkFutureItems, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    }

                    // Runs the queued post-population work. It is awaited inside the try, so its
                    // exceptions are logged by the catch below.
                    await ProcessStepsAfterPopulateMainDataset();
                }
                else
                {
                    // If the settings service or vendor name is null, the text falls back to
                    // "Vendor", e.g. "No Vendor Vendor Data!".
                    returnValue = $"No {applicationSettingsService?.PrimaryVendorName ?? "Vendor"} Vendor Data!";
                    ShowNotification($"No {applicationSettingsService?.PrimaryVendorName ?? "Vendor"} Data Found!", "Update Vendor Data and Try Again");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. returnValue stays empty, so the caller gets the same
                // result as a success.
                logger.LogError(ex, ex.Message);
            }
            finally
            {
                // The finally block runs on every exit from the try, including the no-data branch
                // and caught exceptions, so the splash is always asked to hide.
                HideSplashScreen();

                // If the splash is still visible, hide it on the UI thread.
                if (_splashVisible)
                {
                    // BeginInvoke queues the hide on the dispatcher without waiting for it. If
                    // dispatcher is null, nothing is queued.
                    dispatcher?.BeginInvoke((Action)(() =>
                        HideSplashOnUi(new ProgressActionEventArgs(nameof(MainMMViewModel), ProgressAction.Hide))));
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Dispatches the main-table build. The early returns skip both truncation and import, and
        /// all caught exceptions are logged without being rethrown, so callers cannot see a
        /// failure.
        /// </summary>
        private async Task RebuildMainTablesAsync()
        {
            // Cancellation is enabled before the early returns, so it is turned on even for
            // KPOS360 and grouped Syrelin, which do no work here.
            EnableSplashScreenCancel("rebuilding main tables");

            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.KPOS360)
                return; // do not process anything

            // Syrelin with store grouping builds from groups, so this method does nothing for it.
            if (databaseService.UseStoreGrouping && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SyreLin)
                return; // groups-based build

            // A POS with a single-main-table builder gets its one main table from that builder.
            if (databaseService.UseSingleMainTable
                &&
                AlveTro.Extensions.DI.Get<AlveTro.DataImport.Services.SingleMainTable.ISingleMainTableBuilderResolver>()
                    ?.ForPos(applicationSettingsService.PointOfSaleSystemType)
                   is { } sStagedBuilder)
            {
                // When a resolver is registered and returns a builder for this POS, the
                // single-table path replaces everything below. If the resolver is missing or
                // returns null, the multi-table path runs.
                await RebuildSingleMainTableAsync(sStagedBuilder);
                return;
            }

            try
            {
                // The setting defaults to true when unset. The block below then forces it to false
                // for DIBPOS and to true for every other POS, and persists the change as a string.
                bool useSuperImport = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.UseSuperImport, true);

                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.DIBPOS)
                {
                    if (useSuperImport)
                    {
                        useSuperImport = false;
                        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseSuperImport, useSuperImport.ToString());
                    }
                }
                else
                {
                    if (!useSuperImport)
                    {
                        useSuperImport = true; // force rebuilds and all POS import systems to use SuperImport
                        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseSuperImport, useSuperImport.ToString());
                    }
                }

                // The shared-table clear runs only when the dispatch policy says so. The same
                // three statements appear in the single-table and mode-switch paths.
                if (TruncatemainTableOnRebuildData())
                {
                    // Nonclustered indexes on mainTable are dropped first, then all rows are
                    // deleted, and finally SelectionLists is emptied.
                    await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes("mainTable"));
                    await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.Delete, MM2TableEnum.MainTable, "mainTable"));

                    // SelectionLists must be empty before any new data is added.
                    await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
                }

                // DRAVEZA-catalog vendors get the vendor data view built before any import, because
                // the import paths below may read from it.
                if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                {
                    await mmVendorDataBuilder.BuildMMVendorDataViewAsync(
                        connectionStringProvider.ActiveConnectionString,
                        SetSplashScreenState,
                        applicationSettingsService.GetMMVendorDataViewOptions(),
                        cancellationToken: default);
                }

                // The MySQL import manager flag takes precedence over every POS and vendor branch
                // below; store grouping then picks group tables over the plain import.
                if (databaseService.UseMySqlImportManager)
                {
                    if (databaseService.UseStoreGrouping)
                        await BuildGroupTablesMySqlImportManagerAsync();
                    else
                        await ProcessImport_MySqlImportManagerAsync();
                }
                else
                {
                    // Branch order matters. Epicor with Sybefen or Sybefen Canada has to be tested before
                    // the general Sybefen branch, which would otherwise catch it.
                    if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor
                        && (applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.Sybefen
                            || applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.SybefenCanada))
                    {
                        // Defaults to true. When it is off, the zone store list stays null and is
                        // passed on as null.
                        bool buildFtpCpccpOnSybefenWhenPosHostsPosTable = applicationSettingsService.GetValue(ApplicationSettingKey.BuildMainTablesFromPOSTableInCloud, true);
                        List<string> sybefenZoneStoreIds = null;
                        if (buildFtpCpccpOnSybefenWhenPosHostsPosTable)
                        {
                            // Reads the store match-up keys, skipping empty keys and the key
                            // '99999', sorted so stores are processed in key order.
                            sybefenZoneStoreIds = await databaseService.QueryAsync<string>(
                                "SELECT [Key] FROM GlobalFileConfig " +
                                "WHERE Section = 'SETTINGS' AND Name = 'STOREMATCHUP' " +
                                "AND LEN([Key]) > 0 AND [Key] <> '99999' ORDER BY [Key]");
                        }

                        await RebuildSybefenMainTablesFromPosTableAsync(
                            posTableName: "Epicor",
                            vendorStoreNumbers: sybefenZoneStoreIds);
                    }
                    else if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.CSVOnlyGeneral
                        && (applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.Sybefen
                            || applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.SybefenCanada))
                    {
                        // Reached for Sybefen or Sybefen Canada on any POS except Epicor, which
                        // the first branch caught, and CSVOnlyGeneral.
                        await ProcessImport_VelleRexAsync();
                    }
                    else if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.DIBPOS
                        && applicationSettingsService.LorraBexVendor.VendorType.UsesDravezaCatalog())
                    {
                        // This is the only branch that rebuilds selection lists directly, and it
                        // does so after its import completes.
                        await ProcessImport_DRAVEZA_NOPOS_Async();
                        await RebuildSelectionListsAsync();
                    }
                    else if (applicationSettingsService.LorraBexVendor.VendorType.UsesDravezaCatalog()
                        && applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)
                        && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.NorthStarOutdoor)
                    {
                        // The next three branches each require a DRAVEZA-catalog vendor and a POS
                        // main table for the store, and differ only in the POS system they match.
                        await RebuildMainTablesFromIxvaTecAsync();
                    }
                    else if (applicationSettingsService.LorraBexVendor.VendorType.UsesDravezaCatalog()
                        && applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)
                        && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.TransAct)
                    {
                        await RebuildMainTablesFromTransactAsync();
                    }
                    else if (applicationSettingsService.LorraBexVendor.VendorType.UsesDravezaCatalog()
                        && applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)
                        && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor)
                    {
                        await RebuildMainTablesFromEpicorDRAVEZAAsync();
                    }
                    else if (useSuperImport)
                    {
                        // Because useSuperImport was forced true for every POS except DIBPOS, any
                        // non-DIBPOS setup that misses the branches above ends up here, using the
                        // SQL script from the scripts folder.
                        string superSQL = Path.Combine(SqlScriptService.PathToSQLScripts, "SQLOtherMainTableFromMMVendorData.sql");
                        await ProcessImport_SuperAsync(superSQL);
                    }
                    else if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Other8
                        && applicationSettingsService.LorraBexVendor.VendorType != VendorTypeEnum.Other8)
                    {
                        // Since useSuperImport is false only for DIBPOS, this branch runs only for
                        // DIBPOS setups that match none of the earlier branches and do not use
                        // Other8 as POS or vendor.
                        await ProcessImport_OTHERPOS_Async();
                    }
                }

                // Re-add manual catalog items the rebuild missed.
                await ReAddManualCatalogItemsAsync();

                // RebuildDefaultGroups is taken off the queue after every build path that reaches
                // this point.
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildDefaultGroups, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));

                // For POS-main-table setups six steps are queued. When UsePOSMainTable is false,
                // only the removal above applies.
                if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                {
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildMainTableDescriptions, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RelinkConversionItems,        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.MirrorCosts,                 PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.InsertExclusions, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.IgnoreZeroCostItems, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.MarkFutureItems, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the try, including in the import, skips the manual item
                // re-add and the step queue changes.
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// The last single-table rebuild failure, or null if the most recent
        /// single rebuild succeeded or none has run.
        /// </summary>
        internal string LastSingleTableRebuildError { get; private set; }

        /// <summary>
        /// Builds the main table via the POS's
        /// <see cref="AlveTro.DataImport.Services.SingleMainTable.ISingleMainTableBuilder"/>.
        /// The table-existence check picks Rebuild vs Build.
        /// </summary>
        private async Task RebuildSingleMainTableAsync(
            AlveTro.DataImport.Services.SingleMainTable.ISingleMainTableBuilder builder)
        {
            // The truncation and vendor-view steps match the multi-table path, so both paths start
            // from the same table state.
            try
            {
                if (TruncatemainTableOnRebuildData())
                {
                    await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes("mainTable"));
                    await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.Delete, MM2TableEnum.MainTable, "mainTable"));

                    // SelectionLists must be empty before any new data is added.
                    await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
                }

                // DRAVEZA-catalog vendors get their vendor data view built before the builder
                // runs, as in the multi-table path.
                if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                {
                    await mmVendorDataBuilder.BuildMMVendorDataViewAsync(
                        connectionStringProvider.ActiveConnectionString,
                        SetSplashScreenState,
                        applicationSettingsService.GetMMVendorDataViewOptions(),
                        cancellationToken: default);
                }

                // Listen to the builder's progress source so the splash sees its notifications.
                busyDebouncer.AddSourceListener(builder.ProgressSourceName);

                // The existence check uses the database service's single main table name, not the
                // literal "mainTable" cleared above.
                string builtTable = databaseService.SingleMainTableName;
                // The query yields 1 when the table exists. An existing table is rebuilt with the
                // store grouping flag, and a missing one is built from scratch with singleTable
                // set to true.
                var st = await databaseService.QueryFirstAsync<int>(
                    MeltaNex.TableExistsEquals1SQL(builtTable)) == 1
                    ? await builder.RebuildGrainAsync(databaseService.UseStoreGrouping)
                    : await builder.BuildAsync(singleTable: true);

                // A failed build is recorded and logged but does not stop the method; manual items
                // are still re-added and the step queue is still adjusted.
                if (!st.IsSuccess)
                {
                    logger.LogError(st.Error, "Single main table rebuild failed: {Message}", st.ErrorMessage);
                    SetSplashScreenState($"Main table rebuild failed: {st.ErrorMessage}");
                    LastSingleTableRebuildError = st.ErrorMessage;
                }
                else
                {
                    // A success clears any earlier error, so the property reflects only the latest
                    // completed attempt. If an exception is thrown, the catch below does not
                    // update it.
                    LastSingleTableRebuildError = null;
                    logger.LogInformation("Single main table rebuilt: [{Table}] {Rows:N0} rows in {Seconds:F0}s",
                        st.Value.TableName, st.Value.RowsBuilt, st.Value.Duration.TotalSeconds);
                }

                // Re-add manual catalog items the rebuild missed.
                await ReAddManualCatalogItemsAsync();

                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildDefaultGroups, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
                // Single has no separate exclusion/ignore-zero/mirror-cost steps.
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.InsertExclusions, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.IgnoreZeroCostItems, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.MirrorCosts,           PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
                // These three steps are added whether or not the POS uses a main table, unlike the
                // multi-table path, which adds them only when UsePOSMainTable is true.
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildMainTableDescriptions, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RelinkConversionItems,   PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.MarkFutureItems, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
            }
            catch (Exception ex)
            {
                // Exceptions from the builder, queries or re-add are logged and swallowed here.
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Full multi-table rebuild used by the multi->single mode switch.
        /// </summary>
        private async Task<bool> RebuildMultiTableShapeForModeSwitchAsync()
        {
            // Guard: only Epicor can be driven through this rebuild.
            if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Epicor)
            {
                // Returns false without touching data, so the caller can abandon the switch.
                logger.LogError("Multi-table rebuild for the mode switch is only available for Epicor in this build.");
                return false;
            }

            // Unlike RebuildMainTablesAsync, this method has no try/catch, so database and import
            // exceptions propagate to the caller. It also leaves the UseSuperImport setting,
            // manual catalog items and the post-update step queue alone.
            if (TruncatemainTableOnRebuildData())
            {
                await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes("mainTable"));
                await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.Delete, MM2TableEnum.MainTable, "mainTable"));
                await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
            }

            // With store grouping, the result of the group-table build becomes this method's
            // result; the plain MySQL import always reports true.
            if (databaseService.UseMySqlImportManager)
            {
                if (databaseService.UseStoreGrouping)
                    return await BuildGroupTablesMySqlImportManagerAsync();

                await ProcessImport_MySqlImportManagerAsync();
                return true;
            }

            // The switch uses PrimaryVendorType, whereas RebuildMainTablesAsync branches on
            // LorraBexVendor.VendorType.
            switch (applicationSettingsService.PrimaryVendorType)
            {
                case VendorTypeEnum.Sybefen:
                case VendorTypeEnum.SybefenCanada:
                    // The store match-up list is read only when the cloud POS-table setting is on
                    // (default true); otherwise null is passed to the service.
                    List<string> sybefenZoneStoreIds = null;
                    if (applicationSettingsService.GetValue(ApplicationSettingKey.BuildMainTablesFromPOSTableInCloud, true))
                    {
                        sybefenZoneStoreIds = await databaseService.QueryAsync<string>(
                            "SELECT [Key] FROM GlobalFileConfig " +
                            "WHERE Section = 'SETTINGS' AND Name = 'STOREMATCHUP' " +
                            "AND LEN([Key]) > 0 AND [Key] <> '99999' ORDER BY [Key]");
                    }

                    // Calls the rebuild service directly, with the table name "Epicor", the zone
                    // store list and the splash callbacks, so it does not go through
                    // RebuildSybefenMainTablesFromPosTableAsync.
                    await mainTableRebuildService.RebuildSybefenMainTablesFromPosTableCoreAsync(
                        "Epicor",
                        sybefenZoneStoreIds,
                        SetSplashScreenState,
                        (p, m) => SetSplashScreenProgress(p, m));
                    return true;

                // Sybefen and Sybefen Canada match their explicit cases first. Only other vendors reach
                // this DRAVEZA-catalog test.
                case var dravezaVendor when dravezaVendor.UsesDravezaCatalog():
                    // Any vendor whose type reports a DRAVEZA catalog is rebuilt from Epicor
                    // through the same method the multi-table dispatch uses.
                    await RebuildMainTablesFromEpicorDRAVEZAAsync();
                    return true;

                // Vendors that are neither Sybefen variants nor DRAVEZA-catalog types get false
                // and a logged error, with no data changed except any truncation done above.
                default:
                    logger.LogError("Multi-table rebuild for the mode switch: no Epicor FTP rebuild for vendor {Vendor}.", applicationSettingsService.PrimaryVendorType);
                    return false;
            }
        }

        #endregion


        #region Helper Methods       
        /// <summary>
        /// Whether a data rebuild clears the shared main table first.
        /// </summary>
        private bool TruncatemainTableOnRebuildData()
        {
            // The policy is evaluated on every call from current settings: catalog use, POS type,
            // the MySQL import manager flag and UsePOSMainTable for the store. A settings change
            // between calls can change the outcome.
            return MainTableRebuildDispatchPolicy.TruncatesSharedMainTable(
                usesDravezaCatalog: applicationSettingsService.UsesDravezaCatalog(),
                pointOfSale: applicationSettingsService.PointOfSaleSystemType,
                useMySqlImportManager: databaseService.UseMySqlImportManager,
                usePosMainTable: applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber));
        }

        /// <summary>
        /// Finds the first selection box, across all main tabs, whose control name matches boxName,
        /// clears its selection and stops. It recognises six box types.
        /// </summary>
        private void ResetSelectionBoxByFieldName(string boxName)
        {
            try
            {
                foreach (DXTabItem tabItem in MainTabs)
                {
                    // Each tab's Content is cast to Panel. A tab whose content is not a Panel
                    // throws, and the outer catch logs it and ends the scan.
                    foreach (var element in ((Panel)tabItem.Content).Children)
                    {
                        // The per-element try lets a failing box be skipped so the scan continues
                        // with the next child.
                        try
                        {
                            if (element is UC_MMSelectionBox boxSTR)
                            {
                                // Names are compared ordinal and case-insensitive, so "Vendor"
                                // matches "vendor". The same comparison is used for every box type
                                // below.
                                if (boxSTR.Name.Equals(boxName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Only the general selection box also restores its full item
                                    // list; the price, cost, int and date boxes are only
                                    // deselected.
                                    boxSTR.DeselectAll();
                                    boxSTR.ShowAllItems();
                                    return;
                                }
                            }
                            else if (element is UC_MMFPriceSelectionBox boxFPrice)
                            {
                                if (boxFPrice.Name.Equals(boxName, StringComparison.OrdinalIgnoreCase))
                                {
                                    boxFPrice.DeselectAll();
                                    return;
                                }
                            }
                            else if (element is UC_MMCPriceSelectionBox boxCPrice)
                            {
                                if (boxCPrice.Name.Equals(boxName, StringComparison.OrdinalIgnoreCase))
                                {
                                    boxCPrice.DeselectAll();
                                    return;
                                }
                            }
                            else if (element is UC_MMCostSelectionBox boxCost)
                            {
                                if (boxCost.Name.Equals(boxName, StringComparison.OrdinalIgnoreCase))
                                {
                                    boxCost.DeselectAll();
                                    return;
                                }
                            }
                            else if (element is UC_MMIntSelectionBox boxInt)
                            {
                                if (boxInt.Name.Equals(boxName, StringComparison.OrdinalIgnoreCase))
                                {
                                    boxInt.DeselectAll();
                                    return;
                                }
                            }
                            else if (element is UC_MMDateSelectionBox boxDate)
                            {
                                if (boxDate.Name.Equals(boxName, StringComparison.OrdinalIgnoreCase))
                                {
                                    boxDate.DeselectAll();
                                    return;
                                }
                            }
                        }
                        catch (Exception)
                        {

                            // do nothing
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only errors outside the per-element try reach here, such as a failed Panel cast
                // or a failure while enumerating MainTabs.
                logger.LogError(ex, ex.Message);
            }
            RaisePropertyChanged(nameof(RecordCountText));
        }
        #endregion
    }
}
