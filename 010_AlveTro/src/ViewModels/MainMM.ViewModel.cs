/*
 * Builds the pick list for one main-table field and hands it to the matching selection box, opens
 * the store-configuration dialog on demand, and keeps the database menu checkmarks in line with
 * the active connection. EditFieldsAsync finds the target UC_MMSelectionBox by walking MainTabs.
 * It then reads the field's distinct values from every main table and, for store numbers, filters
 * and reorders them. It turns them into SelectionListItem rows, applies the license cap, and
 * assigns the finished SelectionBoxDetail to the control. The tab content must already be built
 * before it runs, since it returns without loading anything when no control carries the field's
 * name. The other two methods share only the injected services and the DatabaseMenuItems
 * collection.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Utils.Extensions;
using DevExpress.Xpf.Core;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Common.Services.DravezaTaxonomy;
using AlveTro.Helper.Views;
using AlveTro.Models;
using AlveTro.ValreTra.UserControls;
using AlveTro.Services;
using AlveTro.Startup.ViewModels;
using AlveTro.Startup.Views;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Each step feeds the next: distinct values, then store filtering and POS reordering, then
        /// rows, then the BLANK row, then the cap, then the level names, and the box is assigned
        /// last so it receives the final list.
        /// </summary>
        private async Task EditFieldsAsync(MMListBoxType myListBoxType = MMListBoxType.Vendor, MainTableFieldTypeEnum mainTableFieldTypeEnum = MainTableFieldTypeEnum.VendorNumber)
        {
            var userControlReview = viewManagerViewModel.CurrentSelectionBoxView;

            UC_MMSelectionBox userControlSelectionBox = null!;
            var fld = new MainTableField(mainTableFieldTypeEnum);

            var tabs1 = MainTabs;
            // Every tab's Content must be a ContentControl whose Content is a Panel; any other
            // shape makes the null-forgiving dereferences below throw NullReferenceException.
            foreach (DXTabItem tabItem in tabs1)
            {
                var contentCtrl = tabItem.Content as ContentControl;
                var controlParent = contentCtrl!.Content as Panel;

                foreach (var ctrl in controlParent!.Children)
                {
                    var userControl = ctrl as UC_MMSelectionBox;
                    // Controls are matched by Name against the field's FieldName, and the loops
                    // never break, so if several controls share that name the last one visited is
                    // used.
                    if (userControl is not null && userControl!.Name == fld.FieldName)
                    {
                        userControlSelectionBox = userControl;
                    }
                }
            }

            // With no matching control the method ends before any database query or splash-screen
            // progress.
            if (userControlSelectionBox is null) return;

            List<string> mainTableNameList = databaseService.MainTableNameList();
            string fieldName = fld.FieldName;

            ObservableCollection<SelectionListItem> detailList = new ObservableCollection<SelectionListItem>();

            // The splash callbacks report progress while every table in mainTableNameList is
            // scanned; blankValuesAtTop puts blank values first, which is what the index-0 check
            // below relies on.
            List<SelectionList> distinctMainStoreVendor = await uniqueListService.CreateUniqueFieldListFromMainTableAsync(
                fieldName,
                mainTableNameList,
                SetSplashScreenState,
                SetSplashScreenProgress,
                blankValuesAtTop: true);

            // Never leave the list empty. Always seed at least one blank entry.
            if (distinctMainStoreVendor.Count == 0)
            {
                distinctMainStoreVendor.Add(new SelectionList());
            }
            else if (string.IsNullOrEmpty(distinctMainStoreVendor.First().ItemText))
            {
                // Only the first entry is inspected, so a blank value that is not at the top stays
                // in the list; blank entries never become rows, because the row loop below only
                // adds items whose trimmed text is non-empty.
                distinctMainStoreVendor[0] = new SelectionList();
            }

            bool hasBlankFieldValueInMainTable = false;

            Dictionary<string, string>? posNumLookup = null;

            if (mainTableFieldTypeEnum == MainTableFieldTypeEnum.StoreNumber)
            {
                // Exclusions are matched case-insensitively by lowering both sides, so an excluded
                // "ab12" also removes "AB12".
                var storesToExclude = databaseService.StoresToExclude
                    .ToList()
                    .Select(s => s.ToLower())
                    .ToList();

                if (storesToExclude.Count > 0)
                {
                    distinctMainStoreVendor.RemoveAll(x => storesToExclude.Contains(x.ItemText.ToLower()));
                }

                //instantiate a lookup dictionary that will be used in the detailList to assign AltItemText
                if (databaseService.UseMySqlImportManager && !databaseService.UseStoreGrouping)
                {
                    try
                    {
                        // The lookup maps a vendor store number to its POS store number, using
                        // only StoreManagerInfo rows whose DeleteDate is null; blank texts are
                        // left out of the query's store list.
                        posNumLookup = new Dictionary<string, string>();
                        const string sql = "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND VendorStoreNumber IN @StoreNumbers";
                        var posStores = await databaseService.QueryAsync<StoreManagerInfo>(sql, new
                        {
                            StoreNumbers = distinctMainStoreVendor
                                .Where(x => !string.IsNullOrEmpty(x.ItemText))
                                .Select(s => s.ItemText)
                                .ToList()
                        });

                        foreach (var item in distinctMainStoreVendor)
                        {
                            var posStore = posStores?.FirstOrDefault(x => x.VendorStoreNumber == item.ItemText);
                            if (posStore is not null)
                            {
                                // Dictionary.Add throws ArgumentException if the same store number
                                // appears twice; the catch below logs it, and posNumLookup keeps
                                // the entries added before the failure.
                                posNumLookup!.Add(item.ItemText!, posStore.PosStoreNumber ?? string.Empty);
                            }
                        }

                        //order by the altItemText value then replace the lookup dictionary with the new ordered list
                        if (posNumLookup?.Count > 0)
                        {
                            // Ordering is by string value, not number: {"12" → "305", "7" →
                            // "0041"} sorts to 7 then 12 because "0041" < "305". The list is then
                            // rebuilt from the keys alone, so stores with no POS match drop out.
                            var orderedList = posNumLookup!.OrderBy(x => x.Value);
                            posNumLookup = orderedList.ToDictionary(x => x.Key, x => x.Value);
                            distinctMainStoreVendor = posNumLookup!.Keys.Select(storeNumber =>
                                new SelectionList { SelectionListName = fieldName, ItemText = storeNumber!, ItemValue = storeNumber! }
                            ).ToList();
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a failed query posNumLookup is an empty dictionary rather than
                        // null, so the row loop still runs the lookup but never sets AltItemText.
                        logger.LogError(ex,$"Error processing {fld.FieldName} with MySQL Manager");
                    }
                }
            }

            // The padding width is applied only to rows that receive an AltItemText, so it has no
            // effect when posNumLookup is null or has no entry for the row.
            int padZerosTo = 0;
            if (fieldName == "StoreNumber")
            {
                if (applicationSettingsService.UsesDravezaCatalog())
                {
                    // DRAVEZA stores use 4-digit zero-padded store numbers
                    padZerosTo = 4;
                }
                else if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.DotData)
                {
                    // DotData store numbers use 5-digit zero-padded numbers
                    padZerosTo = 5;
                }
            }
            var fieldNameMapping = fieldSettingsService.NameMapping(fld.FieldName);
            foreach (var item in distinctMainStoreVendor)
            {
                SelectionListItem selItem = new SelectionListItem
                {
                    ItemChecked = false
                };
                // The field pair does not depend on the item, so when one exists every row gets
                // the same description, the pair's first name, without the item's text.
                FieldPair? fieldPair = null;
                if (FieldPairs != null)
                {
                    fieldPair = FieldPairs.GetFieldPairs(fieldName);
                }

                if (fieldPair is not null && fieldPair.fieldNames.Count > 0)
                {
                    selItem.ItemDescription = fieldPair.fieldNames[0];
                }
                else if (fieldNameMapping is null)
                {
                    // With no name mapping the description is the raw field name plus the value,
                    // for example "StoreNumber : 0012".
                    selItem.ItemDescription = $"{fieldName} : {item!.ItemText}";
                }
                else
                {
                    selItem.ItemDescription = $"{fieldNameMapping.DisplayText} : {item!.ItemText}";
                }
                if (posNumLookup is not null)
                {
                    if (posNumLookup!.TryGetValue(item!.ItemText ?? string.Empty, out var altItemText))
                    {
                        selItem.AltItemText = altItemText;
                        selItem.PadLeftZeros = padZerosTo;
                    }
                }

                // Null, empty or whitespace-only values are not listed; they only record that
                // blank values exist in the main tables.
                if (item is null || string.IsNullOrEmpty(item.ItemText?.Trim()))
                {
                    hasBlankFieldValueInMainTable = true;
                }
                else
                {
                    selItem.ItemText = item!.ItemText;
                    // A null ItemValue becomes an empty string.
                    selItem.ItemValue = item!.ItemValue ?? string.Empty;

                    detailList.Add(selItem);
                }
            }

            //define defaults for each box type - so they all get a list of store items
            if (hasBlankFieldValueInMainTable || fieldNameMapping.FieldName.Equals("Location", StringComparison.OrdinalIgnoreCase))
            {
                // allItemExists holds the row whose text is "BLANK" and blankItem holds the row
                // whose text is "ALL". The BLANK row is inserted only when an ALL row exists and
                // more than one row is present. Otherwise the list is left as it is.
                var allItemExists = detailList.FirstOrDefault(x => x.ItemText.Equals("BLANK", StringComparison.OrdinalIgnoreCase));
                var blankItem = detailList.FirstOrDefault(x => x.ItemText.Equals("ALL", StringComparison.OrdinalIgnoreCase));
                if (allItemExists is null)
                {
                    var newItem = new SelectionListItem()
                    {
                        ItemChecked = false,
                        ItemDescription = $"{fieldSettingsService.NameMapping(fld.FieldName).DisplayText} : BLANK",
                        ItemText = "BLANK"
                    };
                    // Example: rows "ALL", "12", "7" with no "BLANK" row produce "BLANK", "ALL",
                    // "12", "7"; with only an "ALL" row, or no "ALL" row, nothing is inserted.
                    if (blankItem is not null && detailList.Count > 1)
                    {
                        detailList.Insert(0, newItem);
                    }
                }
            }

            // Enforce the store-count cap from the software license.
            if (mainTableFieldTypeEnum == MainTableFieldTypeEnum.StoreNumber
                && detailList.Count > softwareLicenseService.StoreCountLimit)
            {
                // The row count checked here includes any BLANK row inserted above, so that row
                // counts toward the license limit.
                logger.LogWarning($"StoreCountLimit: {softwareLicenseService.StoreCountLimit}\nitems: {detailList.Count}\nSTORES WERE LIMITED - CHECK Storre License Count versus Displayed.  Delete SoftwareLicense.dat from C:\\ProgramData\\LorraBex\\AlveTro");

                // The store/stores wording follows the limit, so a limit of 1 reads "1 store".
                ShowNotification(
                    header: "Store License Count Exceeded",
                    line1: "Available stores will be limited.",
                    line2: $"Your AlveTro License includes {softwareLicenseService.StoreCountLimit} {(softwareLicenseService.StoreCountLimit > 1 ? "stores" : "store")}"
                );

                // Rows beyond the limit stay in the list but are disabled and given a tooltip;
                // with a limit of 3 and 5 rows, the rows at index 3 and 4 are disabled.
                detailList.Skip(softwareLicenseService.StoreCountLimit).ForEach(
                    x =>
                    {
                        x.ItemIsEnabled = false;
                        x.ItemToolTip = $"Current License includes {softwareLicenseService.StoreCountLimit} {(softwareLicenseService.StoreCountLimit > 1 ? "stores" : "store")}";
                    });
            }

            string levelListShortNames = string.Empty;
            // Retailer vendor types use the fixed short name "Store"; other types read it from
            // configuration.
            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.RetailerDefault ||
                applicationSettingsService.PrimaryVendorType == VendorTypeEnum.RetailerStoreSearch)
            {
                levelListShortNames = "Store";
            }
            else
            {
                var vendorConfigName = $"Vendor-{applicationSettingsService.LorraBexVendor.Name}";
                const string vendorConfigKey = "NameShort";
                // The lookup is the GlobalFileConfig row in section MMConfig2 named "Vendor-" plus
                // the vendor's name, with key NameShort; only the first match's Value is used, and
                // no match leaves the name empty.
                var levelListString = await databaseService.FindAsync<GlobalFileConfig>(
                        x => x.Where(
                            $"Section = 'MMConfig2' AND Name=@Name AND [Key]=@Key")
                            .WithParameters(new { Name = vendorConfigName, Key = vendorConfigKey }));

                var vendTypeNames = levelListString?.FirstOrDefault();
                if (vendTypeNames is not null)
                {
                    levelListShortNames = vendTypeNames.Value!;
                }
            }

            // The box is built with MMListBoxType.Vendor and the settings service's
            // StoreCountLimit, which is read separately from the license service's limit used for
            // the cap above.
            SelectionBoxDetail selectionBoxDetail = new SelectionBoxDetail(MMListBoxType.Vendor, applicationSettingsService.StoreCountLimit)
            {
                ListBoxTitle = fieldSettingsService.NameMapping(fld.FieldName).DisplayText,
                ListBoxFieldName = fieldSettingsService.NameMapping(fld.FieldName).FieldName,
                TitleVisibile = Visibility.Visible,
                LevelListShortNames = levelListShortNames,
                SelectionAllowExclude = true,
                SelectionListItems = detailList
            };

            // when no PS rules are available, show an explanatory empty message
            if (mainTableFieldTypeEnum == MainTableFieldTypeEnum.PSRulePriceBook && detailList.Count == 0)
            {
                // The empty-state text is loaded only for the PS rule price-book field when no
                // rows survived the steps above.
                var (emptyTitle, emptySubtitle) = await GetPsRuleEmptyMessageAsync();
                selectionBoxDetail.EmptyTitle = emptyTitle;
                selectionBoxDetail.EmptySubtitle = emptySubtitle;
            }

            // Assigning the detail is what gives the control its rows, so it comes after the cap
            // has set ItemIsEnabled and tooltips.
            userControlSelectionBox.ListBoxDetail = selectionBoxDetail;

            // Initialize DRAVEZA taxonomy for this field if applicable.
            if (AlveTro.Common.Services.DravezaTaxonomy.DravezaTaxonomyIndex.TryGetField(fieldName, out _))
                await InitializeDravezaTaxonomyAsync(mainTableNameList);
        }

   
        /// <summary>
        /// Opens the Reconfigure Store window as a modal dialog owned by the application's
        /// main window, then shows an informational dialog after it closes.
        /// </summary>
        [Command]
        public async Task OpenReconfigureStoreWindowAsync()
        {
            try
            {
                // Snapshot the current store number so we can decide which message to
                // show after the user closes the window.
                var oldStore = applicationSettingsService.StoreNumber ?? string.Empty;
                // A fresh dialog is built from the service provider on each call, with a prompt
                // asking the user to verify the credentials.
                var startupWindow = new StoreConfigurationWindow(serviceProvider,
                    message: "Verify or update your store credentials below and click Validate.");

                // Parent the modal dialog to the application's MainWindow.
                startupWindow.Owner = System.Windows.Application.Current.MainWindow;

                // Reconfigure is running while the main app is already up — close
                // the window on a successful Validate rather than transitioning to
                // the main screen (the user is already there).
                if (startupWindow.DataContext is StoreConfigurationViewModel startupVM)
                    startupVM.IsStartupMode = false;

                // ShowDialog blocks until the window closes; only a true result shows a message,
                // so a cancelled or closed dialog shows nothing.
                if (startupWindow.ShowDialog() == true)
                {
                    // The comparison ignores case, so "a12" to "A12" counts as unchanged; a null
                    // new store number differs from the empty-string snapshot and leads to the
                    // restart message.
                    var newStore = (startupWindow.DataContext as StoreConfigurationViewModel)?.StoreNumber;

                    if (!string.Equals(oldStore, newStore, StringComparison.OrdinalIgnoreCase))
                        MessageBoxService.ShowMessage(
                            "Store reconfigured successfully. Please restart AlveTro for all changes to take effect.",
                            "Restart Recommended",
                            MessageButton.OK,
                            MessageIcon.Information);
                    else
                        MessageBoxService.ShowMessage(
                            "Store configuration saved successfully.",
                            "Configuration Saved",
                            MessageButton.OK,
                            MessageIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in building the window, is only logged and the user
                // sees no message.
                logger.LogError(ex, "Error opening Reconfigure Store window");
            }
        }

        /// <summary>
        /// Re-reads the current server/database from the active connection string
        /// and toggles IsChecked on each entry in DatabaseMenuItems so the menu
        /// shows checkmarks on the right one.
        /// </summary>
        public async Task RefreshDatabaseMenuToggleStateAsync()
        {
            try
            {
                // Without a provider or an active connection string the menu is left unchanged.
                if (connectionStringProvider is null)
                    return;

                var connStr = connectionStringProvider.ActiveConnectionString;
                if (string.IsNullOrEmpty(connStr)) return;

                // SqlConnectionStringBuilder throws on a malformed string, which the catch below
                // logs; DataSource and InitialCatalog give the server and database names, such as
                // "srv01\SQLEXPRESS" and "Sales".
                var builder = new SqlConnectionStringBuilder(connStr);
                var serverName = builder.DataSource;
                var databaseName = builder.InitialCatalog;

                // "More" entries are skipped and their IsChecked is never touched; every other
                // entry matching both names case-insensitively is checked, so duplicate entries
                // can all be checked.
                foreach (var item in DatabaseMenuItems.Where(x => !x.IsMoreItem))
                {
                    var isMatch = string.Equals(item.ServerName, serverName, StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(item.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase);
                    // IsChecked is written only when it differs, so entries already in the right
                    // state are left alone.
                    if (item.IsChecked != isMatch)
                        item.IsChecked = isMatch;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error refreshing database menu checkmarks");
            }
        }
    }
}
