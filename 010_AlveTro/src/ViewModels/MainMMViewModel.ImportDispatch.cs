using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dapper;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.Native;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DRAVEZA.POSLoad;
using AlveTro.Common.Models.DTO;
using AlveTro.DataImport.Abstractions;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using Serilog;
using DialogContext = DevExpress.Xpf.Core.DialogContext;
using Environment = System.Environment;
using Path = System.IO.Path;
using Point = System.Drawing.Point;
using Velopack;
using DapperModels = AlveTro.Common.Models.DapperModels;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi {
        private async Task<bool> Import()
        {
            // Steps run in this order and the chain stops at the first one that returns false. The
            // first step always returns false, so no later step runs as written.
            var importSteps = new List<Func<Task<bool>>> {
                async () => {
                    MessageBoxService.ShowMessage("BloomRetail Data Import Not Enabled");
                    return false;
                },
                async () => await ImportBisTrackSQL(),
                async () => await ImportNCRCounterpointAsync(),
                async () => await ImportDRAVEZAMemberRetailCSVFileAsync(),
                async () => {
                    // The splash screen is hidden before the POS file import, which can show its
                    // own dialogs.
                    HideSplashScreen();
                    return await ImportPosDataFileAsync();
                }
            };

            foreach (var importStep in importSteps) {
                if (!await importStep()) {
                    return false;
                }
            }
            return true;
        }

        async Task<bool> ImportPosDataFileAsync() {
            // Both failure fields are cleared first so that a failure kept from an earlier run
            // cannot pick the wrong message below.
            epicorInfileFailureReason = null;
            epicorInfileFailure = null;
            bool compass = Compass;
            bool imported;
            if (compass) {
                imported = await ImportEpicorDataMySqlCompassAsync(modifierKeys);
            }
            else {
                imported = await ImportEpicorDataINFILEAsync();
            }

            // The order of the checks decides which message is shown. A full failure object wins
            // over a reason string, and the "No Data Imported" box shows only when neither was
            // set.
            if (imported) {
                // Processing is recorded only for the INFILE path; a successful Compass import
                // records nothing here.
                if (!compass) {
                    await RecordEpicorImportProcessingAsync();
                }
            }
            else if (epicorInfileFailure is not null) {
                await NotifyImportFailureAsync(epicorInfileFailure, "Import POS Data");
            }
            else if (epicorInfileFailureReason is not null) {
                NotifyImportError(epicorInfileFailureReason, "Import POS Data");
            }
            else {
                HideSplashScreen();
                MessageBoxService.ShowMessage("No Data Imported", "Import POS Data");
                BringWindowToFront();
            }
            return imported;
        }

#if ALVETRO_FOREIGN_API
        // Left out of the build: uncalled; built on PricingService, ZoneService, SybefenGridList,
        // RefreshStoreData, WindowFactory, NotificationPopUpWindowViewModel,
        // progressService.CreateProgressLogTask, SplashScreenHelper and CatalogAddItemSkuDetail
        // members (VendorID, ZoneDeptId, RetailSku, RowNumber) absent from the tree. Catalog items
        // are added by AddCatalogItemsToMainTablesAsync (MainMMViewModel.AddCatalogItemsToMainTables).
        public async Task<int> ImportBisTrackCatalog(List<CatalogAddItemSkuDetail> addItemList, bool suppressUI = false, string? importLabel = null) {
            // An empty or null list returns 0 before any progress task, lookup or message box is
            // created.
            if (addItemList is null || addItemList.Count == 0)
                return 0;
            if (string.IsNullOrWhiteSpace(importLabel)) {
                importLabel = "Catalog";
            }

            if (DialogContext is { })
                SplashScreenHelper.Hide();
            var skuResults = new List<CatalogImportSkuResult>();

            // Only one progress task is live at a time, so any earlier one is disposed before it
            // is replaced.
            importTask?.Dispose();
            importTask = progressService.CreateProgressLogTask();
            if (importTask != null) {
                importTask.Text = $"{importLabel} Import";
                importTask.ProgressMax = addItemList.Count;
                importTask.ProgressValue = 0;
            }

            Dictionary<string, string> storeByDeptId = new();
            List<DapperModels.Sybefen_StoreDeptZone> allZonesDeptStore = await new ZoneService().GetStoreDepts();
            foreach (var item in allZonesDeptStore) {
                // When two zone rows share a department id, the last one read sets the store.
                storeByDeptId[item.ZoneDepartmentId.ToString()] = item.Store;
            }
            // Each vendor is looked up once, so a list of 500 SKUs from 3 vendors makes 3 vendor
            // calls, not 500.
            var distinctVendorIds = addItemList.Select(x => x.VendorID).Distinct().ToList();
            var vendorDataByNumber = new Dictionary<string, DapperModels.MMVendorData>();
            foreach (var vendorId in distinctVendorIds) {
                var vendorData = await new PricingService().GetVendorByVendorNumber(vendorId);
                vendorDataByNumber[vendorId] = vendorData;
            }

            var errorSb = new StringBuilder();

            foreach (var skuDetail in addItemList) {
                // Progress moves forward before any skip check, so skipped SKUs still count toward
                // ProgressMax.
                if (importTask is { })
                    importTask.ProgressValue++;

                // Any failed lookup adds a line to the error text and skips the SKU. The rest of
                // the list still runs, and nothing is undone.
                if (!storeByDeptId.TryGetValue(skuDetail.ZoneDeptId, out string? store)) {
                    errorSb.AppendLine($"Store not found for {skuDetail.ZoneDeptId}");
                    continue;
                }

                if (!vendorDataByNumber.TryGetValue(skuDetail.VendorID, out DapperModels.MMVendorData ven)) {
                    errorSb.AppendLine($"Vendor not found for {skuDetail.VendorID}");
                    continue;
                }

                DapperModels.MainTable mainTable = await new PricingService().GetMainTableBySkuAndStoreAsync(store, skuDetail.RetailSku);
                if (mainTable is null) {
                    errorSb.AppendLine($"SKU: {skuDetail.RetailSku}{Environment.NewLine}Store: {store}{Environment.NewLine}Vendor: {ven.VendorName}");
                    errorSb.AppendLine("New Sku cannot be added because it was not found in the store sales table");
                    continue;
                }

                DapperModels.DapperStore DapperStore = await new PricingService().GetStoreByNumber(store);
                if (DapperStore is null) {
                    errorSb.AppendLine($"SKU: {skuDetail.RetailSku}{Environment.NewLine}Store: {store}{Environment.NewLine}Vendor: {ven.VendorName}");
                    errorSb.AppendLine("New Sku cannot be added because the related store was not found.");
                    continue;
                }

                // A SKU that already has a current record is reported and left as it is, so
                // running the same list again inserts nothing twice.
                DapperModels.Sybefen_Current current = await new PricingService().GetCurrent(skuDetail, store, ven);
                if (current is not null) {
                    errorSb.AppendLine($"SKU: {skuDetail.RetailSku}{Environment.NewLine}Store: {store}{Environment.NewLine}Vendor: {ven.VendorName}");
                    errorSb.AppendLine("Sku already exists in the system. No changes made.");
                    continue;
                }

                await new PricingService().InsertNewCurrent(mainTable, skuDetail, store, DapperStore, ven);
                // Only inserted SKUs are counted; the return value is this count, not the size of
                // the input list.
                skuResults.Add(new CatalogImportSkuResult(
                    skuDetail.ZoneDeptId,
                    skuDetail.VendorID,
                    skuDetail.RetailSku,
                    skuDetail.RowNumber));
            }

            // Grid rows are dropped before the affected zones reload, so the refresh does not
            // leave stale rows beside new ones. Only zones with inserted SKUs are cleared, and
            // those same zones are reloaded.
            if (skuResults.Count > 0) {
                var zones = skuResults.Select(x => Convert.ToInt32(x.ZoneDeptId)).Distinct().ToList();
                var itemsToRemove = SybefenGridList.Where(x => zones.Contains(Convert.ToInt32(x.Zone))).ToList();
                itemsToRemove.ForEach(x => SybefenGridList.Remove(x));
                // Each refresh is started and not awaited, so this method can return and show its
                // message before the grids finish reloading. Convert.ToInt32 throws if a
                // ZoneDeptId is not numeric.
                zones.ForEach(zone => _ = RefreshStoreData(zone, false));
            }

            importTask?.Dispose();
            importTask = null;
            var errorMessage = errorSb.ToString().Trim();
            // With suppressUI set, errors are not shown anywhere and the caller only sees the
            // count.
            if (!suppressUI) {
                if (string.IsNullOrWhiteSpace(errorMessage)) {
                    MessageBoxService.Show("Successfully Imported Catalog Data.", $"{importLabel} Import Completed");
                }
                else {
                    WindowFactory.Create(new NotificationPopUpWindowViewModel(errorMessage)).Show();
                }
            }

            return skuResults.Count;
        }
#endif

        public async Task ShowManualImportView() {
            // The VPN check runs before the permission check, so a user off the VPN never reaches
            // the permission message.
            if (!await CheckIfUserConnectedToVpn()) {
                return;
            }

            // The user needs any one of these permissions, not all of them.
            HashSet<AppPermissionEnum> permisionsToCheck = new() { AppPermissionEnum.MikePk, AppPermissionEnum.TonyPk, AppPermissionEnum.ChrisPk, AppPermissionEnum.DavidPk, AppPermissionEnum.JanePk, AppPermissionEnum.Admin, AppPermissionEnum.SuperUser, AppPermissionEnum.AllStore };
            if (!SessionManager.ContainsPermissions(permisionsToCheck)) {
                MessageBoxService.ShowMessage("You do not have permission view this window");
                return;
            }

            ImportFilesViewModel importFilesViewModel = DI.Get<ImportFilesViewModel>();
            DialogService_ImportFilesView.ShowDialog(Array.Empty<UICommand>(), "Import Files", importFilesViewModel);
        }
    }
}
