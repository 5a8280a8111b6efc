/*
 * Prepares and edits per-department zone override rows for stores or store groups, and writes
 * changed overrides to the global configuration table. Initialize takes the row list, normalizes
 * it when store grouping is on, and builds one list item per store or group. Selecting an item
 * filters the shared row list into the displayed collection. Edits to Override land on row objects
 * that the displayed collection and the master list share, so Save can compare the master list
 * against freshly loaded rows. Initialize must run before selection or Save is used, since both
 * read SybefenStoreDeptZoneDetails and StoreGroupItemList.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Provides a view model that manages the relationship between store groups and their associated Sybefen zone pricing
    /// details, including selection, display, and persistence of zone assignments. Intended for use in scenarios where
    /// store group pricing zones need to be viewed, edited, or saved, supporting both data binding and POCO-based MVVM
    /// patterns.
    /// </summary>
    /// <remarks>This view model is designed for applications using the DevExpress MVVM POCO pattern and is
    /// suitable for scenarios involving hierarchical store grouping, dynamic UI updates, and batch saving of zone
    /// assignments. It exposes observable collections for store group selection, department display, and
    /// override/propagation actions. The class is not thread-safe and should be used within a single synchronization
    /// context, typically the UI thread. All database operations are performed via an underlying database
    /// service.</remarks>
    [POCOViewModel]
    public class SybefenZonePriceStoreMatchUpViewModel : ViewModelBase
    {
        /// <summary>
        /// Read once in the constructor, so a later change to the service's setting does not switch
        /// the mode of an existing instance; it picks the Initialize branch, the dialog title, and
        /// whether overrides affect the item icon.
        /// </summary>
        private readonly bool useStoreGrouping;
        private readonly DatabaseService databaseService;
        private readonly IZonePricingService zonePricingService;

        public SybefenZonePriceStoreMatchUpViewModel(
            ILogger<SybefenZonePriceStoreMatchUpViewModel> logger,
            DatabaseService databaseService,
            IZonePricingService zonePricingService)
        {
            this.zonePricingService = zonePricingService;
            this.databaseService = databaseService;
            useStoreGrouping = databaseService.UseStoreGrouping;
        }

        /// <summary>
        /// Master list of every store and department row; Initialize replaces it with the caller's
        /// list itself, so rows it removes or adds also change the caller's list.
        /// </summary>
        public List<Sybefen_StoreDeptZone> SybefenStoreDeptZoneDetails { get; set; } = new();
        /// <summary>
        /// Rows shown for the selected item; RefreshDetail replaces the whole collection instead of
        /// editing it, then raises the change by hand.
        /// </summary>
        public ObservableCollection<Sybefen_StoreDeptZone> StoreGroupSybefenStoreDeptZoneDetail { get; set; } = new();
        public ObservableCollection<StoreGroupItem> StoreGroupItemList { get; set; } = new();

        public string DialogTitle => useStoreGrouping ? "Group Zone Assignment" : "Store Zone Assignment";

        /// <summary>
        /// Computed, so the setter of StoreGroupSelected raises its change explicitly; false when
        /// nothing is selected.
        /// </summary>
        public bool CanEditSelectedZone => StoreGroupSelected?.IsMappedToPOS ?? false;

        public virtual bool ShowDepartmentSplit { get; set; }

        /// <summary>
        /// Called by the POCO framework when ShowDepartmentSplit changes, so the displayed rows
        /// switch between all departments and a single row.
        /// </summary>
        protected void OnShowDepartmentSplitChanged()
        {
            RefreshDetail();
        }

        public virtual StoreGroupItem? StoreGroupSelected
        {
            get;
            // The detail is rebuilt before notification so bound views read the new rows; a null
            // value keeps the previous detail because RefreshDetail returns early.
            set
            {
                field = value;
                RefreshDetail();
                RaisePropertyChanged(nameof(StoreGroupSelected));
                RaisePropertyChanged(nameof(CanEditSelectedZone));
            }
        }

        /// <summary>
        /// Filters the master list by the selected name and orders by Department as text, which
        /// keeps 1 to 9 in numeric order. Without the split only the first row is shown, for
        /// example department 1 when it exists, and an empty collection when the name has no rows.
        /// </summary>
        private void RefreshDetail()
        {
            if (StoreGroupSelected == null) return;
            var detail = SybefenStoreDeptZoneDetails
                .Where(x => x.SybefenStoreNumber == StoreGroupSelected.StoreGroupName)
                .OrderBy(x => x.Department).ToList();
            if (ShowDepartmentSplit)
            {
                StoreGroupSybefenStoreDeptZoneDetail = new ObservableCollection<Sybefen_StoreDeptZone>(detail);
            }
            else
            {
                var combined = detail.FirstOrDefault();
                StoreGroupSybefenStoreDeptZoneDetail = combined == null
                    ? new ObservableCollection<Sybefen_StoreDeptZone>()
                    : new ObservableCollection<Sybefen_StoreDeptZone>([combined]);
            }
            RaisePropertyChanged(nameof(StoreGroupSybefenStoreDeptZoneDetail));
        }

        /// <summary>
        /// Writes the value to every department row of the name in the master list; the displayed
        /// collection holds the same row objects, so it shows the change without a refresh.
        /// </summary>
        public void PropagateOverrideForStore(string storeGroupName, string overrideValue)
        {
            foreach (var d in SybefenStoreDeptZoneDetails.Where(x => x.SybefenStoreNumber == storeGroupName))
                d.Override = overrideValue;
        }

        public void Initialize(List<Sybefen_StoreDeptZone> sybefenStoreDeptZoneInfo)
        {
            SybefenStoreDeptZoneDetails = sybefenStoreDeptZoneInfo;
            var items = new List<StoreGroupItem>();

            if (useStoreGrouping)
            {
                // A null query result is treated as no rows, here and for the group details.
                var storeGroups = databaseService.Query<StoreGroup>("SELECT * FROM StoreGroups") 
                    ?? new List<StoreGroup>();
                var groupDetails = databaseService.Query<StoreGroupDetail>("SELECT * FROM StoreGroupDetail") 
                    ?? new List<StoreGroupDetail>();
                foreach (var storeGroup in storeGroups.ToList())
                {
                    // Each group's departments 1 to 9 are normalized so that each has exactly one
                    // row: extra rows are removed, a missing one is created, and the zone is set
                    // to -NA-.
                    for (var dept = 1; dept <= 9; dept++)
                    {
                        // ToList takes a snapshot before Skip, so removing from the master list
                        // inside the loop does not disturb the enumeration.
                        foreach (var d in SybefenStoreDeptZoneDetails
                                     .Where(x => x.SybefenStoreNumber == storeGroup.GroupName && x.Department == dept.ToString())
                                     .ToList().Skip(1))
                        {
                            SybefenStoreDeptZoneDetails.Remove(d);
                        }

                        var detail = SybefenStoreDeptZoneDetails.FirstOrDefault(x =>
                            x.SybefenStoreNumber == storeGroup.GroupName && x.Department == dept.ToString());

                        if (detail == null)
                        {
                            detail = new Sybefen_StoreDeptZone
                            {
                                SybefenStoreNumber = storeGroup.GroupName,
                                CreateDate = DateTime.Now,
                                MMStoreNumber = "G",
                                Department = dept.ToString(),
                                Override = string.Empty,
                                Zone = "-NA-"
                            };
                            SybefenStoreDeptZoneDetails.Add(detail);
                        }

                        if (string.IsNullOrEmpty(detail.Zone) || detail.Zone != "-NA-")
                            detail.Zone = "-NA-";

                        // An empty override is derived from the member stores: their rows across
                        // all departments are collected and, if they share exactly one zone, that
                        // zone is used. For example, members with zones 300 and 300 give 300;
                        // zones 300 and 410 leave it empty, and the next step sets 99999.
                        if (string.IsNullOrEmpty(detail.Override))
                        {
                            var storesInGroup = groupDetails
                                .Where(x => x.StoreGroups_ID == storeGroup.ID)
                                .Select(x => x.StoreNumber)
                                .ToList();

                            var distinctZoneValues = SybefenStoreDeptZoneDetails
                                .Where(x => storesInGroup.Contains(x.SybefenStoreNumber))
                                .Select(x => x.Zone).Distinct().ToList();
                            if (distinctZoneValues.Count == 1)
                                detail.Override = distinctZoneValues.First();
                        }

                        if (string.IsNullOrEmpty(detail.Override))
                            detail.Override = "99999";
                    }

                    items.Add(BuildStoreGroupItem(storeGroup.GroupName));
                }
            }
            else
            {
                // One item per store number in the global map
                foreach (var storeNum in SybefenStoreDeptZoneDetails
                    .Select(x => x.SybefenStoreNumber).Distinct())
                {
                    items.Add(BuildStoreGroupItem(storeNum));
                }
            }

            // The selected item is set only after the list is replaced. Its setter refreshes the
            // detail against the list already held in SybefenStoreDeptZoneDetails.
            StoreGroupItemList = new ObservableCollection<StoreGroupItem>(items);
            // Selecting the first item fills the detail collection through the setter; with no
            // items the previous selection is left as it was.
            if (StoreGroupItemList.Count > 0)
                StoreGroupSelected = StoreGroupItemList.First();
        }

        /// <summary>
        /// The icon reflects the first row's ZoneToUse, with a null or missing value read as 99999.
        /// National takes precedence over override: a store whose ZoneToUse is 99999 shows N even
        /// if it has an override, and overrides are only checked without store grouping, so group
        /// items show N or A.
        /// </summary>
        private StoreGroupItem BuildStoreGroupItem(string storeName)
        {
            var zoneToUse = SybefenStoreDeptZoneDetails
                .Where(x => x.SybefenStoreNumber == storeName)
                .Select(x => x.ZoneToUse).FirstOrDefault() ?? "99999";

            bool hasOverride = !useStoreGrouping &&
                SybefenStoreDeptZoneDetails.Any(x => x.SybefenStoreNumber == storeName
                                                   && !string.IsNullOrEmpty(x.Override));

            string iconText, tooltip;
            Brush iconColor;

            if (zoneToUse == "99999")
            {
                iconText = "N";
                tooltip  = "National (zone 99999)";
                iconColor = BrushNational;
            }
            else if (hasOverride)
            {
                iconText = "O";
                tooltip  = "Override";
                iconColor = BrushOverride;
            }
            else
            {
                iconText = "A";
                tooltip  = "Sybefen Assigned Zone";
                iconColor = BrushSybefen;
            }

            // An item counts as mapped when any of its rows has an MMStoreNumber other than 99999;
            // group rows created by Initialize use G and so count as mapped.
            bool isMappedToPOS = SybefenStoreDeptZoneDetails
                .Any(x => x.SybefenStoreNumber == storeName && x.MMStoreNumber != "99999");
            return new StoreGroupItem
            {
                StoreGroupName      = storeName,
                ZoneIconText        = iconText,
                ZoneIconTooltip     = tooltip,
                ZoneIconBackground  = iconColor,
                IsMappedToPOS       = isMappedToPOS
            };
        }

        /// <summary>
        /// Static, so one brush of each kind is shared by every instance and item.
        /// </summary>
        private static readonly Brush BrushNational = new SolidColorBrush(Color.FromRgb(112, 112, 112));
        private static readonly Brush BrushSybefen      = new SolidColorBrush(Color.FromRgb(196, 18, 48));
        private static readonly Brush BrushOverride = new SolidColorBrush(Color.FromRgb(224, 108, 0));

        public bool CanSave()
        {
            return true;
        }

        /// <summary>
        /// Fills POSStoreNumber and VendorStoreNumber of a new grid row with empty strings through
        /// the provider.
        /// </summary>
        public void InitNewStoreGroupRow(AlveTro.Helper.INewItemRowPropertyProvider args)
        {
            args.SetPropertyValue("POSStoreNumber", string.Empty);
            args.SetPropertyValue("VendorStoreNumber", string.Empty);
        }

        /// <summary>
        /// Compares each item's departments 1 to 9 against the rows loaded from the service, and
        /// acts only where both rows exist and Override differs. A non-empty override is stored
        /// under the key name_department, for example North_3 for group North department 3, by
        /// updating the first matching configuration row or inserting one; an empty override
        /// deletes all matching rows.
        /// </summary>
        public async Task Save()
        {
            var savedDetails = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();
            foreach (var storeGroup in StoreGroupItemList)
            {
                for (var dept = 1; dept <= 9; dept++)
                {
                    var savedDetail = savedDetails.FirstOrDefault(x =>
                        x.SybefenStoreNumber == storeGroup.StoreGroupName && x.Department == dept.ToString());
                    var currentDetail = SybefenStoreDeptZoneDetails.FirstOrDefault(x =>
                        x.SybefenStoreNumber == storeGroup.StoreGroupName && x.Department == dept.ToString());
                    if (savedDetail != null && currentDetail != null
                                            && savedDetail.Override != currentDetail.Override)
                    {
                        var overrideKey = $"{storeGroup.StoreGroupName}_{dept}";
                        if (!string.IsNullOrEmpty(currentDetail.Override))
                        {
                            // The key is passed as a query parameter rather than placed in the SQL
                            // text.
                            var entitys = await databaseService.FindAsync<GlobalFileConfig>(x =>
                                x.Where($"Section = 'ZONES' AND Name = 'ZONE_OVERRIDE' AND [Key] = @OverrideKey")
                                    .WithParameters(new { OverrideKey = overrideKey }));
                            if (entitys.Any())
                            {
                                var entity        = entitys.First();
                                entity.Value      = currentDetail.Override;
                                await databaseService.UpdateAsync(entity);
                            }
                            else
                            {
                                await databaseService.InsertAsync(new GlobalFileConfig
                                {
                                    Section = "ZONES", Name = "ZONE_OVERRIDE",
                                    Key = overrideKey, Value = currentDetail.Override
                                });
                            }
                        }
                        else
                        {
                            var entitys = await databaseService.FindAsync<GlobalFileConfig>(x =>
                                x.Where($"Section = 'ZONES' AND Name = 'ZONE_OVERRIDE' AND [Key] = @OverrideKey")
                                    .WithParameters(new { OverrideKey = overrideKey }));
                            foreach (var entity in entitys)
                                await databaseService.DeleteAsync(entity);
                        }
                    }
                }
            }
        }
    }
}
