using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using DevExpress.Entity.Model;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Utils;
using DevExpress.Xpf.Charts;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Filtering;
using DevExpress.Xpf.Grid;

using AlveTro.Services;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Common.Services.DravezaTaxonomy;
using AlveTro.ValreTra.UserControls;
using AlveTro.Common.Helper;

using AlveTro.Common.Enums;
using AlveTro.Common;

using Newtonsoft.Json;


using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

using System.IO;
using AlveTro.Common.Models;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        public event EventHandler? OnBringWindowToFront;
        public event EventHandler? OnStartupComplete;

        /// <summary>
        /// EP-0001 — POS store change flow (scope: this assortment only). Asks for a
        /// Vendor Store # for an Epicor store discovered in POS but missing from the
        /// StoreManager_Table (presented as a letter), returning the digit string, or
        /// null when the operator cancels so the store can be excluded from every grid
        /// for this session. Runs on the UI thread (called from
        /// EpicorStoreAppender.EnsureEpicorStoresExistAsync). Hides the splash screens
        /// first so the user sees the prompt clearly.
        /// </summary>
        internal string? PromptForNewEpicorStoreVendorNumber(int ordinal, int? count, string source)
        {
            string letter = PosStoreCharHelper.ToDisplayLabel(ordinal);
            // The count text appears only for a positive count; the unit reads "SKUs" only when
            // the source is exactly "MySQL" and "records" otherwise.
            string countText = count.HasValue && count.Value > 0
                ? $" with {count.Value:N0} {(source == "MySQL" ? "SKUs" : "records")}"
                : string.Empty;
            string prompt =
                $"A new Epicor store '{letter}'{countText} was found that has no Vendor Store Number yet.\n\n" +
                "Enter its Vendor Store Number, or press Cancel to exclude it for now.\n\n" +
                "You can review or edit any store later under Data → Store Manager.";

            // The splash screen is hidden before the input box opens so it cannot cover the
            // prompt.
            HideSplashScreenImmediate();

            // (title, textLabel, validationRegEx, clearButtonText, cancelButtonText, additionalMessage)
            string? entered = GetInputText(
                $"Vendor Store # for POS store '{letter}'", "RegEx", "[0-9A-Za-z]{1,50}",
                string.Empty, "Cancel to exclude", prompt);
            // Blank or whitespace input, and cancel, return null, which the caller treats as
            // excluding the store; any other input comes back trimmed.
            return string.IsNullOrWhiteSpace(entered) ? null : entered.Trim();
        }

        internal Task InsertNewEpicorStoreAsync(int ordinal, string vendorStoreNumber, string source)
        {
            return epicorStoreHistoryService.InsertNewEpicorStoreAsync(ordinal, vendorStoreNumber, source);
        }

        internal Task RecordEpicorStoreDiscoveryHistoryAsync(
            string source,
            IEnumerable<(int Ordinal, int? SkuCount, StoreManagerInfo Store)> stores)
        {
            return epicorStoreHistoryService.RecordEpicorStoreDiscoveryHistoryAsync(source, stores);
        }

        internal Task RecordEpicorInfileStoreHistoryAsync(IReadOnlyCollection<int> unmappedOrdinals)
        {
            return epicorStoreHistoryService.RecordEpicorInfileStoreHistoryAsync(unmappedOrdinals);
        }

        #region Menu Event Handlers

        /// <summary>
        /// Invoked when user selects a database from the switch menu
        /// </summary>
        public async Task DatabaseSelectedAsync(DatabaseMenuItemViewModel? sender)
        {
            if (sender == null) return;

            var item = sender;

            // Handle special "Manage Connections" item
            if (item.IsConnectExistingItem)
            {
                // Action items are unchecked right away so they never show as the active database.
                item.IsChecked = false;
                await ManageDatabaseConnectionsAsync();
                return;
            }

            // Handle special "Create New..." item
            if (item.IsCreateNewItem)
            {
                item.IsChecked = false;
                await CreateDatabaseAsync();
                return;
            }

            // Handle "More Databases..." item - open file browser
            if (item.IsMoreItem)
            {
                item.IsChecked = false;
                ChooseDatabase();
                return;
            }

            // Check if this is the current database (no change needed)
            var currentDb = applicationSettingsService.GetDatabaseMenuItems().FirstOrDefault(x => x.IsChecked);
            // Server and database names are compared ignoring case, so picking the open database
            // in different casing does not trigger a reload.
            if (currentDb != null &&
                string.Equals(currentDb.ServerName, item.ServerName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(currentDb.DatabaseName, item.DatabaseName, StringComparison.OrdinalIgnoreCase))
            {
                // Same as current database - just refresh checkmarks
                await RefreshDatabaseMenuCheckmarksAsync();
                return;
            }

            // Mark as selected
            item.IsChecked = true;

            // Uncheck all others
            foreach (var otherItem in DatabaseMenuItems.ToList().Where(x => !x.IsMoreItem && !x.IsConnectExistingItem && !x.IsCreateNewItem))
            {
                if (otherItem != item && otherItem.IsChecked)
                    otherItem.IsChecked = false;
            }

            // Show splash screen
            ShowSplashScreen();

            //Clear all CheckupBoxes
            ResetAllSelectionControls();

            SetSplashScreenState($"Loading Database {item.DatabaseName}");


            // Change database connection
            await OpenDatabaseAsync(item.ServerName, item.DatabaseName);
        }
        #endregion

        #region Database Operations

        public async Task OpenDatabaseAsync(string serverName, string databaseName)
        {
            SetSplashScreenState("Switching database...");

            try
            {
                // First, validate connection
                var testResult = await ConnectionChangeHelper.ValidateConnectionAsync(serverName, databaseName);

                // On a failed test the connection is left unchanged, and the menu is rebuilt from
                // settings so the checkmark goes back to the database still in use.
                if (!testResult.IsSuccess)
                {
                    HideSplashScreen();
                    MessageBoxService.ShowMessage(
                        $"Cannot connect to {serverName}.{databaseName}\n\n{testResult.Error?.Message}",
                        "Connection Failed",
                        MessageButton.OK,
                        MessageIcon.Error);

                    await RefreshDatabaseMenuCheckmarksAsync();
                    return;
                }

                // Change connection (updates settings and AppSettings.Default.MainSqlConnection)
                var changeResult = await ConnectionChangeHelper.ChangeDatabaseConnectionAsync(
                    serverName,
                    databaseName
                );

                if (changeResult.IsSuccess)
                {
                    logger.LogInformation("Successfully switched to {Server}.{Database}",
                        serverName, databaseName);

                    // Reload data for new database
                    SetSplashScreenState("Loading data...");
                    // Checkmarks are refreshed from the saved settings before the data reload, so
                    // the menu reflects the switch even if loading is slow.
                    await RefreshDatabaseMenuCheckmarksAsync();

                    // Refresh dashboard, grids, etc.
                    await RefreshDataAsync();

                    // Hide splash
                    HideSplashScreen();

                    // Optional: Show success notification
                    ShowNotification(
                        "Database Changed",
                        $"Now using {databaseName}",
                        "Connection updated successfully");
                }
                else
                {
                    HideSplashScreen();
                    MessageBoxService.ShowMessage(
                        $"Failed to change database:\n\n{changeResult.Error?.Message}",
                        "Connection Change Failed",
                        MessageButton.OK,
                        MessageIcon.Error);
                    await RefreshDatabaseMenuCheckmarksAsync();
                }
            }
            catch (Exception ex)
            {
                HideSplashScreen();
                logger.LogError(ex, "Error changing database");
                MessageBoxService.ShowMessage(
                    $"Error: {ex.Message}",
                    "Error",
                    MessageButton.OK,
                    MessageIcon.Error);
                await RefreshDatabaseMenuCheckmarksAsync();
            }
        }

        /// <summary>
        /// Refreshes the database menu checkmarks in UI
        /// </summary>
        private async Task RefreshDatabaseMenuCheckmarksAsync()
        { 

            // Reload menu
            var DBMenuItems = applicationSettingsService.GetDatabaseMenuItems();

            // Update UI
            ExecuteOnDispatcher(() =>
            {
                // Menu items are read on the calling thread, but UpdateDatabaseMenu runs on the
                // dispatcher because it changes bound UI collections.
                UpdateDatabaseMenu(DBMenuItems);
            }, DispatcherPriority.Normal);
        }

        #endregion

        #region Splash Screen Event Handlers

        /// <summary>
        /// Handles SQL Server inline progress feedback messages to update splash screen progress.
        /// </summary>
        private void OnSqlBackupRestoreInfoMessage(object? sender, SqlInfoMessageEventArgs e)
        {
            try
            {
                // Filter messages from the collection
                if (e.Errors == null || e.Errors.Count == 0)
                {
                    // Show basic message if there are no detailed errors
                    if (!string.IsNullOrWhiteSpace(e.Message))
                    {
                        SetSplashScreenState(e.Message);
                    }
                    return;
                }

                foreach (SqlError error in e.Errors)
                {
                    string message = error.Message?.Trim() ?? string.Empty;

                    // Check if it's a progress percentage message
                    // Example: "5 percent processed." or "BACKUP DATABASE successfully completed..."
                    if (message.Contains("BACKUP DATABASE successfully", StringComparison.OrdinalIgnoreCase))
                    {
                        SetSplashScreenState("Backup completed successfully!");
                        SetSplashScreenProgress(100, 100);
                        break;
                    }
                    else if (error.Class > 10)
                    {
                        // Real SQL errors usually have a severity (Class) > 10
                        logger.LogError("SQL backup error: {Message}", message);
                        SetSplashScreenState("Backup error encountered. Check logs.");
                    }
                    else
                    {
                        // Standard SQL progress info
                        SetSplashScreenState(message);

                        // Extract progress integer if message starts with a number
                        var match = Regex.Match(message, @"^(\d+)");
                        if (match.Success && int.TryParse(match.Groups[1].Value, out int percent))
                        {
                            SetSplashScreenProgress(percent, 100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error handling SQL backup progress message.");
            }
        }

        /// <summary>
        /// Called when an exception occurs during startup
        /// </summary>
        private void SplashScreenEvent_OnExceptionNotify(object? sender, Exception e)
        {
            ExecuteOnDispatcher(() =>
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage(e.Message, "Exception", MessageButton.OK, MessageIcon.Error);
                // The splash screen comes back after the message because startup goes on.
                ShowSplashScreen(); // Keep trying
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Called by services of TaskMessageExecuteAsyncUIProgress to update the splash screen progress
        /// </summary>
        private void SplashScreenEvent_OnSetSplashScreenProgress(object? sender, SetSplashScreenProgressEventArgs e)
        {
            SetSplashScreenProgress(e.Progress, e.MaxProgress);
        }

        /// <summary>
        /// Called by services of TaskMessageExecuteAsyncUIProgress to update the splash screen state
        /// </summary>
        private void SplashScreenEvent_OnSetSplashScreenState(object? sender, string? e)
        {
            SetSplashScreenState(e);
        }

        #endregion



        #region Validation and Status Methods

        /// <summary>
        /// Handles FuturePricePanelViewModel loading error event
        /// </summary>
        private void FuturePricePanelViewModelLoadingError(object? sender, string e)
        {
            // If executing strategy, collect message for later instead of showing immediately
            if (executingStrategy && _pendingFpPanelErrors != null)
            {
                _pendingFpPanelErrors.Add(e);
                return;
            }

            HideSplashScreen();
            MessageBoxService.Show(
                e,
                "Loading Error!",
                MessageBoxButton.OK,
                MessageBoxImage.Error
                );
        }


        private async Task<bool> ChangesIncludeAsync(StrategyExecutionVendorSkusAffectedFlag changeType, List<string> mainTableNamesToSearch)
        {
            bool changesFound = false;
            // Only the primary-only and non-primary-only flags lead to a query; every other flag
            // returns false without touching the database.
            if (changeType == StrategyExecutionVendorSkusAffectedFlag.OnlyPrimaryVendorSkus
                || changeType == StrategyExecutionVendorSkusAffectedFlag.OnlyNonPrimaryVendorSkus)
            {
                string vendNonVend;
                string change;
                if (changeType == StrategyExecutionVendorSkusAffectedFlag.OnlyPrimaryVendorSkus)
                {
                    // A missing short vendor name gives an empty label here, but in the else
                    // branch it gives just "Non-"; this only changes the splash and log text, not
                    // the query.
                    change = applicationSettingsService.PrimaryVendorNameShort ?? "";
                    vendNonVend = "VEND";
                }
                else
                {
                    change = "Non-" + applicationSettingsService.PrimaryVendorNameShort;
                    vendNonVend = "NON";
                }
                if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                {
                    foreach (var mainTableName in mainTableNamesToSearch)
                    {
                        SetSplashScreenState("Checking for " + change + " Changes in " + mainTableName);
                        // Progress counts tables from 1, e.g. the second of four tables shows 2 of
                        // 4. IndexOf returns the first match, so a duplicated name repeats an
                        // earlier step's number.
                        SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);
                        // Only check for SKUs in the selected store
                        string grainFilter = databaseService.GrainScopeSql(mainTableName, "");
                        // Doubling ']' keeps a table name that itself holds ']' inside the
                        // bracketed identifier, so the name cannot close the brackets early; it is
                        // escaped here because it is spliced into the SQL text.
                        string quotedTableName = mainTableName.Replace("]", "]]");
                        // A blank grain filter means no store scope applies, so the query must end
                        // at the Lock test; appending "AND " with nothing after it would be
                        // invalid SQL.
                        string query = string.IsNullOrEmpty(grainFilter)
                            ? $"SELECT TOP 1 SKU FROM [{quotedTableName}] WHERE VendorOwned = '{vendNonVend}' AND Lock is not null"
                            : $"SELECT TOP 1 SKU FROM [{quotedTableName}] WHERE VendorOwned = '{vendNonVend}' AND Lock is not null AND {grainFilter}";
                        // TOP 1 with a 600-second timeout: existence is all that matters, and the
                        // first locked row found is enough to report changes for this table.
                        var result = await databaseService.QueryFirstOrDefaultAsync<string>(query, null, 600);
                        if (result != null)
                        {
                            changesFound = true;
                            logger.LogInformation("Found " + change + " Changes in " + mainTableName);
                            // One locked row in any table settles the answer, so the remaining
                            // tables are not queried.
                            break;
                        }
                    }
                }
                else
                {
                    SetSplashScreenState("Checking for " + change + " Changes in mainTable");
                    // Only one table is checked on this path, so the bar is shown near its end at
                    // a fixed 7 of 8.
                    SetSplashScreenProgress(7, 8);
                    string query = $"SELECT TOP 1 SKU FROM [mainTable] WHERE VendorOwned = '{vendNonVend}' AND Lock is not null";
                    var result = await databaseService.QueryFirstOrDefaultAsync<string>(query, null, 600);
                    if (result != null)
                    {
                        changesFound = true;
                        logger.LogInformation("Found " + change + " Changes in mainTable");
                    }
                }
            }
            return changesFound;
        }

        #endregion


        #region DraveZa Taxonomy selection boxes (Pos Hier Level 1-4)

        #region Dependent-box cascade

        /// <summary>
        /// WCS patch step F – the form side of the Do it Best taxonomy drill-down.
        ///
        /// Re-narrows every selection box on the Main MM form (they all share the POS
        /// Group -&gt; Vendor -&gt; Hier 1-4 taxonomy whenever the active stores are Epicor DraveZa) so
        /// each box lists only its own roots, then each parent/child combination, then
        /// each Level 2/3 grandchild – the SAME narrowing the WCS assignment page runs in
        /// AlveTro.Common.Services.DravezaTaxonomy.DravezaTaxonomyIndex.
        ///
        /// Search -> Filter -> Display. Nothing is removed: a box's parent selection makes
        /// unrelated items HIDDEN (SelectionListItem.HiddenByParent), and the list shows
        /// only what its parent allows. A hidden item you had explicitly checked is
        /// unchecked rather than hidden - including any wildcard tokens the source table
        /// holds from another store family; a hidden item nobody checked is simply invisible.
        ///
        /// Every box is always selectable; nothing is ever disabled.
        ///
        /// Cost: one grouped query (DravezaTaxonomyLoaded event + SelectionEpicorMMLockLoadService
        /// ChangeDatabase/load/recalc paths) or none (the index is built from the data the
        /// Tree, CDM block and grid already load), then in-memory hide work - cheap enough
        /// to run on every assortment change (DravezaTaxonomyRefresher).
        ///
        /// Filtering relies on the hidden-item templates in ListBoxDetail.xaml: each keyed to
        /// BindingProxy.Data.HiddenByParent, the pair of them mirrors SpecialItemWildCard.
        /// ProhibitedListItem.
        /// </summary>
        private void ApplyDravezaTaxonomyCore(bool uncheckHidden, bool resort)
        {
            var index = dravezaTaxonomyIndex;
            // A null index returns before any box is touched, so hidden flags and labels from the
            // last successful pass stay in place.
            if (index == null)
            {
                // DRAVEZA taxonomy not loaded – empty result, Source table off, or no open
                // assortment. Leave the boxes as they are: resetting them here would
                // undo a programmatic selection such as RestSim's combined-key entry.
                // The switch back to the primary store family is seen by the LockJustAdded
                // check in DravezaTaxonomyRefresher.
                return;
            }

            try
            {
                var boxes = FindDravezaTaxonomyBoxes();
                var pairs = boxes
                    .Select(b => (Box: b, Field: DravezaTaxonomyIndex.FieldOf(b.ListBoxDetail.SelectionBoxType)))
                    .ToList();

                // Parents before children, so a parent's movement is settled before the
                // child filter runs against its final row visibilities.
                for (int level = 1; level <= 4; level++)
                {
                    var selections = pairs
                        .Where(p => p.Field.Level < level)
                        .Select(p => SelectionOf(p.Box.ListBoxDetail, p.Field))
                        .OfType<DravezaTaxonomySelection>()
                        .ToList();
                    foreach (var (box, field) in pairs.Where(p => p.Field.Level == level))
                    {
                        ApplyToBox(box.ListBoxDetail, field, index, selections, uncheckHidden, resort);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not apply the Do it Best taxonomy drill-down");
            }
        }

        /// <summary>
        /// Filters one box's listbox against the parent selections and relabels its rows
        /// from its own copy of the taxonomy - both driven by the switch between C2K9801
        /// codes and item-master descriptions.
        ///
        /// Rows are kept, never removed: the empty value stays (it is the box's blank
        /// entry, which a switch or a fresh parent can make the only valid answer),
        /// and every special item the box carries is never hidden.
        /// </summary>
        /// <param name="resort">
        /// True - the label order changed, so the displayed items are re-Moved into
        /// label order (their order property is left alone). False - your order is kept.
        /// </param>
        private void ApplyToBox(
            SelectionBoxDetail detail,
            DravezaTaxonomyField field,
            DravezaTaxonomyIndex index,
            List<DravezaTaxonomySelection> selections,
            bool uncheckHidden,
            bool resort)
        {
            var items = detail.SelectionListItems;

            // With no parent selections, nothing is hidden, and the empty set is never consulted;
            // the rows are still relabeled.
            bool filtering = selections.Count > 0;
            var allowed = filtering
                ? index.AllowedValues(field, selections)
                : new HashSet<string>();
            var labeler = index.Labeler(field, dravezaTaxonomyFormat, selections);

            bool unchecked1 = false;
            foreach (var item in items)
            {
                // Wildcards and the special list box rows always stay selectable.
                if (IsSpecial(detail, item))
                {
                    item.HiddenByParent = false;
                    continue;
                }

                string value = FilterValue(item);

                bool hidden = filtering && !allowed.Contains(value);
                // Only checked or indeterminate rows (anything not false) need this handling; an
                // unchecked row that falls outside the allowed set is just hidden.
                if (hidden && item.ItemChecked != false)
                {
                    if (uncheckHidden)
                    {
                        item.ItemChecked = false;
                        unchecked1 = true;
                    }
                    else
                    {
                        // When unchecking is not allowed, a checked row outside the allowed set
                        // stays visible, so the user never loses sight of a selection that is
                        // still active.
                        hidden = false;
                    }
                }

                item.HiddenByParent = hidden;
                item.DisplayText = labeler(value);
            }

            // If unchecking left no row checked, the default row is checked again so the box still
            // has an answer; the bounds test guards a DefaultSelectedItem outside the list.
            if (unchecked1 && items.All(x => x.ItemChecked == false)
                && detail.DefaultSelectedItem >= 0 && detail.DefaultSelectedItem < items.Count)
            {
                items[detail.DefaultSelectedItem].ItemChecked = true;
            }

            if (resort)
            {
                SortByLabel(detail);
            }
        }

        /// <summary>
        /// Your selection as the index reads it, or null when it is a wildcard - the box
        /// does the widening itself and the form hides nothing - or an empty value (the
        /// blank entry, and Single's rows cleared for the next).
        /// </summary>
        private static DravezaTaxonomySelection? SelectionOf(SelectionBoxDetail detail, DravezaTaxonomyField field)
        {
            // A wildcard row counts as chosen when it is checked or indeterminate; either way the
            // box is not narrowed, so it does not narrow its children.
            bool wildcard = detail.SelectionListItems.Any(x =>
                x.SpecialItemType == SpecialItemType.WildCard && x.ItemChecked != false);
            if (wildcard)
            {
                return null;
            }

            var mode = detail.MMSelectionListType;
            if (mode != MMListSelectionType.Single && mode != MMListSelectionType.Multi)
            {
                return null;
            }

            // Multi mode reads rows whose ItemChecked is null as selected, and Single mode reads
            // rows that are true; special rows and the default row are never taxonomy values.
            var values = detail.SelectionListItems
                .Where(x => !IsSpecial(detail, x))
                .Where(x => mode == MMListSelectionType.Multi
                    ? x.ItemChecked == null
                    : x.ItemChecked == true)
                .Select(FilterValue)
                .ToList();

            // Multi is passed on so the index can tell a multi-pick list from a single pick.
            return values.Count == 0 ? null : new DravezaTaxonomySelection(field, mode == MMListSelectionType.Multi, values);
        }

        /// <summary>
        /// The wildcard row, the empty row, the special list box rows – anything that
        /// is not an actual taxonomy value.
        /// </summary>
        private static bool IsSpecial(SelectionBoxDetail detail, SelectionListItem item)
        {
            // The default row counts as special by reference, not by value, so a taxonomy row that
            // only shares its text is still filtered.
            return item.SpecialItemType != SpecialItemType.None
                || (detail.DefaultSelectedItem >= 0
                    && detail.DefaultSelectedItem < detail.SelectionListItems.Count
                    && ReferenceEquals(detail.SelectionListItems[detail.DefaultSelectedItem], item));
        }

        /// <summary>
        /// The taxonomy value a listbox row stands for. BuildItemClasses writes the value
        /// into ItemValue; ItemText (the code again) is only a fallback for a row that
        /// never got one.
        /// </summary>
        private static string FilterValue(SelectionListItem item)
        {
            // An empty ItemValue falls back to ItemText, so a row with neither is matched as an
            // empty string.
            return string.IsNullOrEmpty(item.ItemValue) ? item.ItemText : item.ItemValue;
        }

        /// <summary>
        /// Moves a box's rows - special rows and empty-valued taxonomy rows stay where
        /// they are, the taxonomy values in between are re-ordered by what they will show -
        /// after a description switch or a fresh parent. Move rather than clear and re-add:
        /// rebuilding the collection would wipe the user's checks, and sorting it by Order
        /// only works back when nobody had reordered them.
        /// (Don't use ListBoxDetailExtensions.GetListBoxItemsSortedByOrderValue, as that rewrites Order)
        /// </summary>
        private static void SortByLabel(SelectionBoxDetail detail)
        {
            var items = detail.SelectionListItems;

            var target = new List<SelectionListItem>();
            // Special rows come first in their current order; the remaining rows follow, sorted by
            // the text they show.
            target.AddRange(items.Where(x => IsSpecial(detail, x)));
            target.AddRange(items
                .Where(x => !IsSpecial(detail, x))
                .OrderBy(x => x.ShownText, Comparer<string>.Create(DravezaTaxonomyIndex.CompareLabels)));

            // Each pass moves one item into its final slot, and slots before it are never moved
            // again, so the collection ends in target order using Move calls only, which keeps
            // every item instance and its check state.
            for (int position = 0; position < target.Count; position++)
            {
                // The index is looked up again each pass because earlier Moves shift positions.
                int from = items.IndexOf(target[position]);
                if (from != position)
                {
                    items.Move(from, position);
                }
            }
        }

        /// <summary>
        /// All the pos Level 1-4 selection boxes on the form's tabs.
        /// </summary>
        private List<UC_MMSelectionBox> FindDravezaTaxonomyBoxes()
        {
            var boxes = new List<UC_MMSelectionBox>();
            // A null MainTabs yields no boxes. Only selection boxes that are direct children of a
            // tab's Panel are found; boxes nested deeper are not.
            foreach (var tab in MainTabs ?? new ObservableCollection<DXTabItem>())
            {
                if (tab.Content is Panel panel)
                {
                    boxes.AddRange(panel.Children.OfType<UC_MMSelectionBox>().Where(b => b.ListBoxDetail != null && b.ListBoxDetail.IsTaxonomyLevelBox));
                }
            }
            return boxes;
        }
        #endregion
        #endregion
    }
}
