/*
 * Keeps the user field-name mappings current, routes future-price panel buttons, searches and
 * looks up catalog SKUs in a vendor-specific table, parses '|' and '~' separated rule text, and
 * reacts to database size errors. Most of the code coordinates the busy splash: progress events
 * and BusyChanged send show and hide requests through busyDebouncer, and _pendingBusy records the
 * latest intent. ShowSplashOnUi and HideSplashOnUi run on the dispatcher and check _pendingBusy
 * again, so a request that was overtaken while it waited does nothing. The immediate variants set
 * _pendingBusy and cancel the debouncer themselves. Hides are ignored until initialLoadCompleted,
 * and progress-driven hides are also dropped while strategyRunInProgress is set.
 */
#nullable disable
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.DXSplashScreen;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Merges defaultValues into the mapping list saved under VIEWMANAGER / NAMEMAPPINGS / USER
        /// with key 0. Saved mappings win: a default is appended only when no saved mapping has the
        /// same field name, compared ignoring case. Example: saved [Comp2] and defaults [comp2,
        /// Comp7] give [Comp2, Comp7] and one save.
        /// </summary>
        private async Task FieldNameMappingsUpdateDefaultValues(List<FieldNameMapping> defaultValues)
        {
            bool updated = false;
            // Starts empty, so a missing or null saved value acts like an empty list and every
            // default is then added.
            var currentMappings = new List<FieldNameMapping>();
            var savedMappings = await globalFileConfigService.GetGlobalFileConfigItemPlusJsonAsync<List<FieldNameMapping>>("VIEWMANAGER", "NAMEMAPPINGS", "USER", 0);
            if (savedMappings != null && savedMappings.Value != null)
            {
                currentMappings = savedMappings.Value;
            }

            // For RetailSolutions, three fixed UserE mappings are added when absent, and each one
            // is saved at once. These checks compare field names case-sensitively, unlike the
            // merge loop below, so a saved "usere2" does not stop "UserE2" from being added.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.RetailSolutions)
            {
                if (!currentMappings.Any(x => x.FieldName.Equals("UserE2")))
                {
                    currentMappings.Add(new FieldNameMapping { FieldName = "UserE2", DisplayText = "Discountable", DisplayTextShort = "Disc" });
                    await globalFileConfigService.SetJsonValueAsync("VIEWMANAGER", "NAMEMAPPINGS", "USER", currentMappings);
                }
                if (!currentMappings.Any(x => x.FieldName.Equals("UserE3")))
                {
                    currentMappings.Add(new FieldNameMapping { FieldName = "UserE3", DisplayText = "StoreDiscontinued", DisplayTextShort = "StrDsc" });
                    await globalFileConfigService.SetJsonValueAsync("VIEWMANAGER", "NAMEMAPPINGS", "USER", currentMappings);
                }
                if (!currentMappings.Any(x => x.FieldName.Equals("UserE4")))
                {
                    currentMappings.Add(new FieldNameMapping { FieldName = "UserE4", DisplayText = "StoreClosout", DisplayTextShort = "StrCloseout" });
                    await globalFileConfigService.SetJsonValueAsync("VIEWMANAGER", "NAMEMAPPINGS", "USER", currentMappings);
                }
            }

            foreach (var value in defaultValues)
            {
                var existing = currentMappings.Where(x => x.FieldName.Equals(value.FieldName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (existing == null)
                {
                    currentMappings.Add(value);
                    updated = true;
                }
                else if (existing.FieldName.Equals("Comp5") && existing.DisplayText.Equals("MSURetail"))
                {
                    // A saved Comp5 mapping whose DisplayText is exactly "MSURetail" is removed,
                    // and the Comp5 default is not added in the same pass. Example: saved [Comp5
                    // "MSURetail"] with defaults [Comp5] gives an empty list now; the next call
                    // finds Comp5 missing and appends the default.
                    currentMappings.Remove(existing);
                    updated = true;
                }
            }

            // Only the merge loop sets updated. The RetailSolutions additions above were already
            // written on their own, so they do not trigger this write by themselves.
            if (updated)
            {
                globalFileConfigService.SetJsonValue("VIEWMANAGER", "NAMEMAPPINGS", "USER", currentMappings);
            }
        }

        /// <summary>
        /// The async void handler logs and shows every exception, so a failure in any button
        /// action ends here. Unknown button names do nothing.
        /// </summary>
        private async void FuturePricePanelViewModelButtonClicked(object sender, string buttonName)
        {
            try
            {
                switch (buttonName)
                {
                    case "Apply":
                        await ApplyActionsAsync();
                        break;
                    case "TakeSnapshot":
                        await TakeSnapshot();
                        break;
                    case "CreateCostBreak":
                        // A new cost break starts with an empty name. The edit case below passes
                        // the panel's FutureSpecificCostBreakValue instead.
                        await ManageCostBreaksAsync(ManageCostBreakMethod.Create, "");
                        break;
                    case "EditRounding":
                        RoundingEdit();
                        break;
                    case "EditMinMax":
                        // Edits the strategy named by MinMaxStrategyNameSelected. The panel's
                        // RaiseMinMaxPropertiesChanged is called only after the edit returns
                        // without throwing.
                        await ManageMinMaxStrategies(ManageMinMaxStrategyMethod.Edit, FuturePricePanel.MinMaxStrategyNameSelected);
                        FuturePricePanel.RaiseMinMaxPropertiesChanged();
                        break;
                    case "EditFutureSpecificCostBreakValue":
                        await ManageCostBreaksAsync(ManageCostBreakMethod.Edit, FuturePricePanel.FutureSpecificCostBreakValue);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Future price panel action '{ButtonName}' failed", buttonName);
                // Withdraws any busy request before the failure is reported. The message names the
                // button that failed.
                HideSplashScreen();
                MessageBoxService.ShowMessage($"The {buttonName} action failed: {ex.Message}", "Future Price", MessageButton.OK, MessageIcon.Error);
            }
        }

        /// <summary>
        /// Wraps searchText in % wildcards so the SKU or description can match anywhere: "12A"
        /// becomes "%12A%" and matches "X12A9". At most 100 rows come back, ordered by SKU, with
        /// Store fixed to ALL, and a null result becomes an empty list. The pattern is passed as a
        /// parameter, but any % or _ in the text still acts as a LIKE wildcard.
        /// </summary>
        private async Task<List<CatalogAddItemSkuDetail>> SearchCatalogItemsAsync(string searchText)
        {
            var pattern = "%" + searchText + "%";
            List<CatalogAddItemSkuDetail> results;
            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
            {
                results = (await databaseService.QueryAsync<CatalogAddItemSkuDetail>(
                    "SELECT TOP 100 SKU, LEFT(Description, 85) AS Description, 'ALL' AS Store FROM [SybefenCatalogRecords] WHERE DeleteDate IS NULL " +
                    "AND (SKU LIKE @Pattern OR Description LIKE @Pattern) ORDER BY SKU",
                    new { Pattern = pattern }, 600, false) ?? new List<CatalogAddItemSkuDetail>()).ToList();
            }
            else
            {
                // Non-Sybefen catalogs trim SKUNum and take DISTINCT over SKU and the shortened
                // description, so duplicate rows differing only in padding collapse into one
                // result.
                results = (await databaseService.QueryAsync<CatalogAddItemSkuDetail>(
                    "SELECT TOP 100 SKU, Description, 'ALL' AS Store FROM (SELECT DISTINCT LTRIM(RTRIM(SKUNum)) AS SKU, LEFT([Description], 85) AS Description FROM DRAVEZACatalogRecords WHERE DeleteDate IS NULL " +
                    "AND (LTRIM(RTRIM(SKUNum)) LIKE @Pattern OR [Description] LIKE @Pattern)) sub ORDER BY SKU",
                    new { Pattern = pattern }, 600, false) ?? new List<CatalogAddItemSkuDetail>()).ToList();
            }
            return results;
        }

        /// <summary>
        /// Returns the catalog rows whose SKU exactly equals one of skus, querying 500 SKUs at a
        /// time and appending each batch in turn. Example: 1,200 SKUs run three queries of 500, 500
        /// and 200. An empty list returns at once without a query, and a batch that yields null
        /// adds nothing.
        /// </summary>
        private async Task<List<CatalogAddItemSkuDetail>> LookupCatalogSkusAsync(List<string> skus)
        {
            if (skus.Count == 0)
            {
                return new List<CatalogAddItemSkuDetail>();
            }

            var results = new List<CatalogAddItemSkuDetail>();
            foreach (var chunk in AlveTro.Helper.EnumerableExtensions.Chunk(skus, 500))
            {
                string query;
                if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                {
                    query = "SELECT SKU, LEFT(Description, 85) AS Description, 'ALL' AS Store FROM [SybefenCatalogRecords] WHERE DeleteDate IS NULL AND SKU IN @Skus";
                }
                else
                {
                    // Matches on the trimmed SKUNum, so a stored "  A1 " is found by "A1" and
                    // returned as "A1". DISTINCT collapses rows that agree after trimming and
                    // after shortening the description.
                    query = "SELECT SKU, Description, 'ALL' AS Store FROM (" +
                            "SELECT DISTINCT LTRIM(RTRIM(SKUNum)) AS SKU, LEFT([Description], 85) AS Description " +
                            "FROM DRAVEZACatalogRecords WHERE DeleteDate IS NULL AND LTRIM(RTRIM(SKUNum)) IN @Skus) sub";
                }
                var found = await databaseService.QueryAsync<CatalogAddItemSkuDetail>(query, new { Skus = chunk.ToList() }, 600, false);
                results.AddRange(found ?? new List<CatalogAddItemSkuDetail>());
            }
            return results;
        }

        private bool GetCurrentUseStoreGrouping()
        {
            return UseStoreGrouping;
        }

        /// <summary>
        /// Builds the per-store name as PointOfSaleSystemTypeName_storeNumber_mainTable and keeps
        /// it only if sysobjects lists it as a user table (xtype 'U'). The setting check uses the
        /// configured StoreNumber, not the storeNumber argument.
        /// </summary>
        private async Task<List<string>> GetMainTableNamesAsync(string storeNumber, bool forceStoreNameIfExisits = false)
        {
            var result = new List<string>();
            try
            {
                if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber) || forceStoreNameIfExisits)
                {
                    string tableName = applicationSettingsService.PointOfSaleSystemTypeName + "_" + storeNumber + "_mainTable";
                    var table = (await databaseService.QueryAsync<dynamic>(
                        "SELECT * FROM sysobjects WHERE name = @TableName and xtype = 'U' ",
                        new { TableName = tableName }, 600, false) ?? new List<dynamic>()).FirstOrDefault();
                    if (table != null)
                    {
                        result.Add(tableName);
                    }
                }
                // Adds plain mainTable when the setting is off or no per-store table was found.
                // Example: setting off, forced, and the per-store table present give both names,
                // per-store first. Setting on with the table missing gives only mainTable.
                if (!applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber) || result.Count == 0)
                {
                    result.Add("mainTable");
                }
            }
            catch (Exception)
            {
            }
            // Any exception is caught and ignored, and the names gathered so far are returned; the
            // list may be empty.
            return result;
        }

        /// <summary>
        /// Reads store filters from rule text made of '|'-separated Key~Value parts. StoreNumber
        /// takes precedence: when the text contains "StoreNumber" anywhere (case-sensitive),
        /// StoreGroup parts are ignored. Example: "StoreNumber~01|StoreGroup~East|StoreNumber~ 02"
        /// gives {StoreNumber: [01, 02]}. With no matching parts the dictionary is empty.
        /// </summary>
        private Dictionary<string, List<string>> GetStoreNumbersSearchDictionary(string ruleText)
        {
            var result = new Dictionary<string, List<string>>();
            var parts = ruleText.Split('|').ToList();
            if (ruleText.Contains("StoreNumber"))
            {
                var storeNumbers = new List<string>();
                foreach (var part in parts)
                {
                    // The prefix test ignores case. The value after the first '~' is trimmed, and
                    // anything after a second '~' is dropped.
                    if (part.StartsWith("StoreNumber~", StringComparison.OrdinalIgnoreCase))
                    {
                        var values = part.Split('~');
                        storeNumbers.Add(values[1].Trim());
                    }
                }
                if (storeNumbers.Count > 0)
                {
                    result.Add("StoreNumber", storeNumbers);
                }
            }
            else if (ruleText.Contains("StoreGroup"))
            {
                var storeGroups = new List<string>();
                foreach (var part in parts)
                {
                    if (part.StartsWith("StoreGroup~", StringComparison.OrdinalIgnoreCase))
                    {
                        var values = part.Split('~');
                        storeGroups.Add(values[1].Trim());
                    }
                }
                if (storeGroups.Count > 0)
                {
                    result.Add("StoreGroup", storeGroups);
                }
            }
            return result;
        }

        /// <summary>
        /// Splits a '~'-separated rule into up to three values and ignores any parts beyond the
        /// third. A value that parses as a decimal once $ and % are removed is rewritten as "Manual
        /// &lt;number&gt;", or as the bare number when stripManual is set, and ListBoxShortName
        /// becomes "Manual". Example: "Markup~$5.50~10%" gives Markup, "Manual 5.50" and "Manual
        /// 10". Values that do not parse are kept as given.
        /// </summary>
        private void GetValuesManualDecimal(string ruleText, out string value0, out string value1, out string value2, out string ListBoxShortName, bool stripManual = false)
        {
            ListBoxShortName = string.Empty;
            var parts = ruleText.Split('~');
            value0 = parts[0];
            // With no '~' the second value defaults to "0", which parses, so "Markup" alone yields
            // "Manual 0" and ListBoxShortName "Manual".
            value1 = parts.Length == 1 ? "0" : parts[1];
            value2 = string.Empty;
            var prefix = stripManual ? string.Empty : "Manual ";

            if (decimal.TryParse(value1.Replace("$", string.Empty).Replace("%", string.Empty), out var amount1))
            {
                ListBoxShortName = "Manual";
                value1 = $"{prefix}{amount1}";
            }

            if (parts.Length > 2)
            {
                value2 = parts[2];
                if (decimal.TryParse(value2.Replace("$", string.Empty).Replace("%", string.Empty), out var amount2))
                {
                    ListBoxShortName = "Manual";
                    value2 = $"{prefix}{amount2}";
                }
            }
        }

        /// <summary>
        /// Every SQL error is logged and busy is withdrawn. A dialog and CloseApplication follow
        /// only for the error numbers listed below; any other number returns after logging.
        /// </summary>
        private void HandleSqlException(SqlException sqlExc)
        {
            logger.LogError(sqlExc, sqlExc.Message);
            logger.LogError(sqlExc, sqlExc.Message);
            HideSplashScreen();

            var message = new StringBuilder();
            switch (sqlExc.Number)
            {
                // 1101, 1105 and 1827 share the database-file message, and 9002 below gets the
                // log-file message. Both paths call CloseApplication right after the message box.
                case 1101:
                case 1105:
                case 1827:
                    message.AppendLine($"SQL Server Error {sqlExc.Number}");
                    message.AppendLine(sqlExc.Message);
                    message.AppendLine(string.Empty);
                    message.AppendLine("This error indicates the File Size of your SQL Database file");
                    message.AppendLine("has exceeded it allowable capacity!  Microsft SQL Express has");
                    message.AppendLine("a hard limit of 10GB.");
                    message.AppendLine(string.Empty);
                    message.AppendLine("AlveTro can't continue until this problem is resolved!");
                    message.AppendLine("AlveTro will now be terminated.");
                    MessageBoxService.Show(message.ToString(), $"SQL Error {sqlExc.Number}", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    CloseApplication();
                    break;
                case 9002:
                    message.AppendLine($"SQL Server Error {sqlExc.Number}");
                    message.AppendLine(sqlExc.Message);
                    message.AppendLine(string.Empty);
                    message.AppendLine("This error indicates the File Size of your SQL Log file");
                    message.AppendLine("has exceeded it allowable capacity!  Sometimes, backing up");
                    message.AppendLine("the database will repair this problem.  Also, setting the");
                    message.AppendLine("Maximum Log Size, and Growth Rate may help.");
                    message.AppendLine(string.Empty);
                    message.AppendLine("AlveTro can't continue until this problem is resolved!");
                    message.AppendLine("AlveTro will now be terminated.");
                    MessageBoxService.Show(message.ToString(), $"SQL Error {sqlExc.Number}", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    CloseApplication();
                    break;
            }
        }

        /// <summary>
        /// Picks the table by CatalogVendorType(), whereas the catalog search and lookup above pick
        /// it by PrimaryVendorType. The count query text comes from
        /// MeltaNex.GetRecordCountForTable.
        /// </summary>
        private async Task<bool> HasVendorDataAsync()
        {
            switch (applicationSettingsService.CatalogVendorType())
            {
                case VendorTypeEnum.Sybefen:
                    var sybefenQuery = MeltaNex.GetRecordCountForTable("SybefenCatalogRecords");
                    // True only when the count query returns more than zero. Vendor types other
                    // than Sybefen and DRAVEZA always count as having data.
                    return await databaseService.QueryFirstOrDefaultAsync<int>(sybefenQuery, null, 600) > 0;
                case VendorTypeEnum.DRAVEZA:
                    var dravezaQuery = MeltaNex.GetRecordCountForTable("DRAVEZACatalogRecords");
                    return await databaseService.QueryFirstOrDefaultAsync<int>(dravezaQuery, null, 600) > 0;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Drops events whose source is not in the debouncer's AllowedSources, treating a null
        /// source as an empty string. Show and hide are queued at Normal priority, ahead of text
        /// updates at Background and progress at ApplicationIdle, so a queued show or hide runs
        /// before any pending text or progress update.
        /// </summary>
        private void OnProgressServiceEventHandler(object sender, ProgressActionEventArgs e)
        {
            var source = e.SourceName ?? string.Empty;
            if (!busyDebouncer.AllowedSources.Contains(source))
            {
                return;
            }

            switch (e.Action)
            {
                case ProgressAction.ShowSplashScreen:
                    // A show records intent through ShowSplashScreen and also queues
                    // ShowSplashOnUi directly, so the splash need not wait for the debounce. When
                    // the debounced call arrives later, it finds the splash on screen and only
                    // re-arms it.
                    ShowSplashScreen();
                    ExecuteOnDispatcher(() => ShowSplashOnUi(e), DispatcherPriority.Normal);
                    break;
                case ProgressAction.HideSplashScreen:
                    // Hides that arrive before initialLoadCompleted are dropped. So are hides
                    // while strategyRunInProgress is set, which keeps the splash up for the whole
                    // run.
                    if (!initialLoadCompleted) break;
                    if (strategyRunInProgress)
                    {
                        logger.LogInformation("Suppressed HideSplashScreen from '{Source}' during a strategy run", source);
                        break;
                    }
                    HideSplashScreen();
                    ExecuteOnDispatcher(() => HideSplashOnUi(e), DispatcherPriority.Normal);
                    break;
                case ProgressAction.UpdateSplashScreenText:
                    // Not debounced - single relay per state change.
                    ExecuteOnDispatcher(() => SetSplashScreenState(e.Status ?? String.Empty, e.Substatus), DispatcherPriority.Background);
                    break;
                case ProgressAction.UpdateProgress:
                    // Debounced - last write wins.
                    busyDebouncer.Debounce(e, args =>
                        ExecuteOnDispatcher(() =>
                            SetSplashScreenProgress(args.Progress ?? 1, args.MaxProgress ?? 100),
                            DispatcherPriority.ApplicationIdle));
                    break;
            }
        }

        #region Get Message from Progress Control and Show SplashScreen

        /// <summary>Bindable busy state. <c>true</c> while a background operation is
        /// in progress. In headless mode this is the only busy signal.</summary>
        public virtual bool IsBusy { get; set; }

        private void ShowSplashScreen()
        {
            BusyChanged(true);
        }

        /// <summary>
        /// Requests that the splash be hidden. Goes through
        /// <see cref="BusyChanged"/> and the busy debouncer exactly like
        /// <see cref="ShowSplashScreen"/>, so a hide that follows a show within
        /// the debounce window is coalesced.
        /// </summary>
        private void HideSplashScreen()
        {
            BusyChanged(false);
        }

        /// <summary>
        /// Single point where busy state changes. Show and hide requests are
        /// collapsed through the debouncer. In headless mode the ViewModel never
        /// owns the splash, so this only updates <see cref="IsBusy"/>.
        /// </summary>
        public void BusyChanged(bool busy)
        {
            if (IsHeadless)
            {
                IsBusy = busy;
                return;
            }

            // A show always records intent, but a hide does so only after initial load, so before
            // then a hide cannot clear a pending show.
            if (busy || initialLoadCompleted) _pendingBusy = busy;

            if (busy)
            {
                var showArgs = new ProgressActionEventArgs(nameof(MainMMViewModel), ProgressAction.ShowSplashScreen);
                // The UI work is posted with BeginInvoke when the debouncer fires, and nothing is
                // posted if dispatcher is null. Because the work runs later, the UI handlers check
                // _pendingBusy again.
                busyDebouncer.Debounce(showArgs, a =>
                    dispatcher?.BeginInvoke(() => ShowSplashOnUi(a)));
            }
            else
            {
                // Before initial load, a hide neither changes intent nor reaches the debouncer.
                if (!initialLoadCompleted) return;
                var hideArgs = new ProgressActionEventArgs(nameof(MainMMViewModel), ProgressAction.HideSplashScreen);
                busyDebouncer.Debounce(hideArgs, a =>
                    dispatcher?.BeginInvoke(() => HideSplashOnUi(a)));
            }
        }

        /// <summary>
        /// Runs on the UI thread. Gives the service a DXSplashScreenViewModelEx, replacing a view
        /// model of any other type. It then either re-arms a splash already on screen or resets the
        /// view model and shows a new splash; Reset is never called on a splash already showing.
        /// IsBusy is set to true on both paths.
        /// </summary>
        private void ShowSplashOnUi(ProgressActionEventArgs args)
        {
            if (SplashScreenService == null) return;

            // Last-write-wins guard: if the producer has since requested a Hide
            // while this Show was queued behind the dispatcher, bail.
            if (!_pendingBusy) return;

            var vm = SplashScreenService.ViewModel as DXSplashScreenViewModelEx;
            if (vm == null)
            {
                vm = new DXSplashScreenViewModelEx();
                SplashScreenService.ViewModel = vm;
            }

            if (IsSplashOnScreen())
            {
                // Already on screen. Idempotent.
                IsBusy = true;
                _splashArming.OnShow();
                ApplySplashArming();
            }
            else
            {
                vm.Reset();

                IsBusy = true;
                SplashScreenService.Show(null, 700);
                _splashArming.OnShow();
                ApplySplashArming();
            }
        }

        /// <summary>
        /// Runs on the UI thread. Clears IsBusy and tells _splashArming that a close was requested
        /// before closing anything. It then closes through the service and the DevExpress manager.
        /// </summary>
        private void HideSplashOnUi(ProgressActionEventArgs args)
        {
            if (SplashScreenService == null) return;

            // Latest-intent guard: a Show requested after this Hide was queued wins.
            if (_pendingBusy) return;

            IsBusy = false;
            _splashArming.OnCloseRequested();
            try
            {
                // Close the splash through the service, then close any splash
                // the DevExpress manager still holds.
                if (IsSplashOnScreen())
                {
                    SplashScreenService.Close();
                }
                // CloseAll has its own try, so a failure there is logged as a warning and the view
                // model is still reset.
                try
                {
                    SplashScreenManager.CloseAll(true);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "SplashScreenManager.CloseAll(force) failed during hide.");
                }

                var dxServiceHide = SplashScreenService?.ViewModel as DXSplashScreenViewModelEx;
                if (dxServiceHide != null)
                {
                    dxServiceHide.Reset();
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "HideSplashOnUi: Close() threw — deferring to the observed splash state.");
            }
            // Runs whether or not closing threw, so every hide that passes the guard brings the
            // main window forward.
            BringWindowToFront();

            // The splash counts as closed only when neither the service nor the
            // manager reports a live splash.
            _splashArming.OnCloseVerified(!IsSplashOnScreen() && !HasLiveDxSplash());
            ApplySplashArming();
        }

        /// <summary>
        /// Shows the splash at once, bypassing the debouncer. The matching
        /// <see cref="HideSplashScreenImmediate"/> must still be called.
        /// </summary>
        private void ShowSplashScreenImmediate(string state = null)
        {
            // Setting intent before queuing lets the ShowSplashOnUi guard pass. Cancelling drops
            // any debounced request that could follow and undo this show.
            _pendingBusy = true;
            busyDebouncer.Cancel();

            ExecuteOnDispatcher(() =>
            {
                ShowSplashOnUi(new ProgressActionEventArgs(nameof(MainMMViewModel), ProgressAction.ShowSplashScreen));
                if (!string.IsNullOrEmpty(state))
                {
                    SetSplashScreenState(state);
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// The immediate counterpart of the debounced hide. Cancels a pending
        /// debounce and starts closing the splash. Use
        /// <see cref="ShowModalSafeAsync"/> when a message box follows.
        /// </summary>
        private void HideSplashScreenImmediate()
        {
            // Clearing intent first makes any ShowSplashOnUi still queued return early. The close
            // task is discarded, so the caller continues without waiting for it.
            _pendingBusy = false;
            busyDebouncer.Cancel();

            _ = EnsureSplashClosedAsync("HideSplashScreenImmediate");
        }

        /// <summary>
        /// Makes sure the splash is closed, then shows a message box on the UI
        /// thread and returns its result.
        /// </summary>
        private async Task<MessageResult> ShowModalSafeAsync(string text, string caption, MessageButton button, MessageIcon icon)
        {
            // Waits for the close before the message box, unlike HideSplashScreenImmediate.
            // ConfigureAwait(true) resumes on the captured context.
            await EnsureSplashClosedAsync(nameof(ShowModalSafeAsync)).ConfigureAwait(true);

            MessageResult result = MessageResult.None;
            // The box is posted at Send, the highest dispatcher priority. result stays None unless
            // the callback runs and assigns it.
            await BeginInvokeOnUiAsync(() =>
            {
                result = MessageBoxService.ShowMessage(text, caption, button, icon);
            }, DispatcherPriority.Send).ConfigureAwait(true);
            return result;
        }

        /// <summary>
        /// Re-shows the splash without going through the debouncer.
        /// </summary>
        private void ResumeSplashScreen()
        {
            // Unlike ShowSplashOnUi, it does not check _pendingBusy and neither creates nor resets
            // the view model. It sets intent and busy itself, shows only when the splash is not
            // already up, and updates _splashArming even when Show threw.
            if (SplashScreenService == null) return;

            _pendingBusy = true;
            IsBusy = true;
            try
            {
                if (!IsSplashOnScreen())
                {
                    SplashScreenService.Show(null, 700);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "ResumeSplashScreen: Show() threw — deferring to the observed splash state.");
            }
            _splashArming.OnShow();
            ApplySplashArming();
        }

        /// <summary>Whether the splash is currently shown or on its way, judged from the
        /// service's state. Treated as closed while the state can't be read.</summary>
        private bool IsSplashOnScreen()
        {
            // Showing counts as on screen, so a splash that is still opening is not shown a second
            // time.
            var state = SafeSplashState();
            return state == DevExpress.Mvvm.SplashScreenState.Showing || state == DevExpress.Mvvm.SplashScreenState.Shown;
        }

        /// <summary>
        /// Whether the DevExpress splash manager still holds a splash that is
        /// shown or on its way.
        /// </summary>
        private static bool HasLiveDxSplash()
        {
            try
            {
                return SplashScreenManager.ActiveSplashScreens.Any(m =>
                {
                    var s = m.State;
                    return s == DevExpress.Mvvm.SplashScreenState.Showing || s == DevExpress.Mvvm.SplashScreenState.Shown;
                });
            }
            catch
            {
                // Any failure reading the manager counts as no live splash, which lets
                // HideSplashOnUi report the close as verified.
                return false;
            }
        }

        /// <summary>Read the splash state, treating a not-yet-initialized service as closed.</summary>
        private DevExpress.Mvvm.SplashScreenState SafeSplashState()
        {
            try
            {
                // A null service reads as Closed.
                return SplashScreenService?.State ?? DevExpress.Mvvm.SplashScreenState.Closed;
            }
            catch
            {
                return DevExpress.Mvvm.SplashScreenState.Closed;
            }
        }

        #endregion Get Message from Progress Control and Show SplashScreen
    }
}
