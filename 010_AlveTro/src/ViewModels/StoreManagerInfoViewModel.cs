/*
 * Wraps one StoreManagerInfo record for grid binding. Most property setters write the field into
 * that record, save the whole record through UpdateDatabase, and raise change notifications for
 * the edited property and for any computed properties that depend on it. When store grouping is
 * on, both UpdateDatabase and the ZoneNumber getter first push the group's zone into
 * ZoneNumberOverride for every row in that group. StoreGroupID edits also keep a StoreGroupDetail
 * membership row in step, keyed by POS store number. Vendor store number edits can be vetoed by a
 * callback and are reported with their old and new values.
 */
using System;
using System.Linq;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class StoreManagerInfoViewModel : ViewModelBase
{
    private readonly ILogger<StoreManagerInfoViewModel> logger;
    private readonly DatabaseService databaseService;

    /// <summary>
    /// Raised only by the StoreGroupID setter when it receives -1; in that case the record's
    /// StoreGroupID is left unchanged.
    /// </summary>
    public event EventHandler<EventArgs> OnCreateStoreGroup;
    /// <summary>
    /// Raised after the new vendor store number has been saved, never when CanUseVendorStoreNumber
    /// rejects the edit.
    /// </summary>
    public event EventHandler<VendorStoreNumberChange> OnVendorStoreNumberChanged;

    /// <summary>
    /// All bound properties read and write through this object, so replacing it changes what every
    /// getter returns.
    /// </summary>
    public StoreManagerInfo StoreManagerInfo { get; set; }

    public StoreManagerInfoViewModel(ILogger<StoreManagerInfoViewModel> logger, DatabaseService databaseService, StoreGroupsViewModel storeGroupsViewModel) {
        this.logger = logger;
        this.databaseService = databaseService;
        StoreGroupsViewModel = storeGroupsViewModel;
        // An empty record lets getters run before Initialize without a null reference.
        StoreManagerInfo = new StoreManagerInfo();
    }

    public void Initialize(StoreManagerInfo storeManagerInfo) {
        // Swaps the record without saving and without raising notifications, so it belongs before
        // binding.
        StoreManagerInfo = storeManagerInfo;
    }

    public virtual int StoreManagerInfoId {
        get { return StoreManagerInfo.StoreManagerInfoId; }
        // Raises a notification but does not call UpdateDatabase, so this change is not saved
        // here.
        set { StoreManagerInfo.StoreManagerInfoId = value; RaisePropertyChanged(nameof(StoreManagerInfoId)); }
    }

    /// <summary>PosStoreNumber from the database, formatted for Epicor vs. MMS PK store integer.</summary>
    public string PosStoreDisplayLabel {
        get {
            // The character ordinal is shown only when the store is char-based and has an ordinal;
            // otherwise the raw PosStoreNumber is shown, or an empty string when that is null.
            if (StoreManagerInfo.IsEpicorCharBased && StoreManagerInfo.PosStoreCharOrdinal != null)
                return PosStoreCharHelper.ToDisplayLabel(StoreManagerInfo.PosStoreCharOrdinal.Value);
            return StoreManagerInfo.PosStoreNumber ?? string.Empty;
        }
    }

    public virtual bool CanEdit => !Excluded && !Deleted && !IsNotFound;
    /// <summary>
    /// Unlike CanEdit, this ignores Excluded, so excluded rows can still edit the matchup.
    /// </summary>
    public virtual bool CanEditMatchup => !Deleted && !IsNotFound;

    public virtual string PosStoreNumber {
        get { return StoreManagerInfo.PosStoreNumber; }
        set {
            StoreManagerInfo.PosStoreNumber = value;
            UpdateDatabase();
            RaisePropertyChanged(nameof(PosStoreNumber));
            // PosStoreDisplayLabel is computed from this value, so it is refreshed as well.
            RaisePropertyChanged(nameof(PosStoreDisplayLabel));
        }
    }

    public virtual int? PosStoreCharOrdinal {
        get { return StoreManagerInfo.PosStoreCharOrdinal; }
        set {
            StoreManagerInfo.PosStoreCharOrdinal = value;
            UpdateDatabase();
            RaisePropertyChanged(nameof(PosStoreCharOrdinal));
            // The display label can switch between the ordinal form and the raw number, so it is
            // refreshed too.
            RaisePropertyChanged(nameof(PosStoreDisplayLabel));
        }
    }

    /// <summary>
    /// When set, return false to reject an edit without persisting.
    /// </summary>
    public Func<StoreManagerInfoViewModel, string, bool> CanUseVendorStoreNumber { get; set; }

    public virtual string VendorStoreNumber {
        get { return StoreManagerInfo.VendorStoreNumber; }
        set {
            // Only an explicit false rejects the edit; a null callback or true lets it proceed.
            // Raising the notification on rejection makes the bound editor re-read the unchanged
            // value.
            if (CanUseVendorStoreNumber?.Invoke(this, value) == false) {
                RaisePropertyChanged(nameof(VendorStoreNumber));
                return;
            }
            // The old value is captured before the overwrite so the change event can carry both
            // values.
            string oldValue = StoreManagerInfo.VendorStoreNumber;
            StoreManagerInfo.VendorStoreNumber = value;
            UpdateDatabase();
            RaisePropertiesChanged(nameof(VendorStoreNumber), nameof(StatusLabel));
            OnVendorStoreNumberChanged?.Invoke(this, new VendorStoreNumberChange(oldValue, value));
        }
    }

    public virtual string StoreName
    {
        get { return StoreManagerInfo.StoreName; }
        set { StoreManagerInfo.StoreName = value; UpdateDatabase(); RaisePropertyChanged(nameof(StoreName)); }
    }

        public virtual string RSCCode
    {
        get { return StoreManagerInfo.RSCCode; }
        set { StoreManagerInfo.RSCCode = value; UpdateDatabase(); RaisePropertyChanged(nameof(RSCCode)); }
    }

        public virtual int? ZoneNumber
    {
        get
        {
            // Group zone wins when grouping is on and the row's group has a zone. Example: group
            // zone 5, override null: 5 differs from -1, so every row with that StoreGroupID gets
            // override 5 in the database, the local override becomes 5, and 5 is returned. If the
            // override is already 5, nothing is written.
            if (UseStoreGrouping && StoreGroupsViewModel?.StoreGroups?.FirstOrDefault(x => x.ID == StoreGroupID) is { } sg && sg.ZoneNumber is { } groupZone)
            {
                if (groupZone != (StoreManagerInfo.ZoneNumberOverride ?? -1))
                {
                    databaseService.Execute(
                        "UPDATE StoreManagerInfo SET ZoneNumberOverride = @ZoneNumber, LastUpdate = GetDate() WHERE StoreGroupID = @StoreGroupID;",
                        new { ZoneNumber = sg.ZoneNumber, StoreGroupID = sg.ID });
                    StoreManagerInfo.ZoneNumberOverride = sg.ZoneNumber.Value;
                }
                return sg.ZoneNumber.Value;
            } else if (StoreManagerInfo.ZoneNumberOverride is { } zoneNumberOverride)
            {
                return zoneNumberOverride;
            } else if (StoreManagerInfo.ZoneNumberAssigned is { } zoneNumberAssigned)
            {
                return zoneNumberAssigned;
            }
            return null;
        }
        set
        {
            // Setting to null/zero, or equal to Sybefen-assigned, clears the override.
            if (value == null || value <= 0 || value == StoreManagerInfo.ZoneNumberAssigned)
                StoreManagerInfo.ZoneNumberOverride = null;
            else
                StoreManagerInfo.ZoneNumberOverride = value;
            // When grouping applies and the group has a zone that differs, UpdateDatabase replaces
            // the override just set with the group's zone.
            UpdateDatabase();
            RaisePropertiesChanged(nameof(ZoneNumber), nameof(IsZoneOverridden), nameof(ZoneToolTip));
        }
    }

    /// <summary>
    /// True when the user has overridden the Sybefen (assigned) zone. A matching override is
    /// cleared on write, so this only reports genuine divergence from Sybefen.
    /// </summary>
    public bool IsZoneOverridden
        => StoreManagerInfo.ZoneNumberOverride is { } ov && ov != StoreManagerInfo.ZoneNumberAssigned;

    /// <summary>Tooltip shown on a flagged ZONE cell: the Sybefen-assigned zone behind the override.</summary>
    public string ZoneToolTip
        => IsZoneOverridden ? $"Sybefen assigned: {StoreManagerInfo.ZoneNumberAssigned ?? 99999}  (overridden)" : string.Empty;

    public int? ZoneNumberAssigned => StoreManagerInfo.ZoneNumberAssigned;

        /// <summary>Sets and persists the Sybefen-assigned zone without cascading to a StoreGroup.</summary>
        public void SetZoneNumberAssigned(int? zone) {
            // Skips the write and the notifications when the value is unchanged, including when
            // both are null.
            if (StoreManagerInfo.ZoneNumberAssigned == zone)
                return;
            StoreManagerInfo.ZoneNumberAssigned = zone;
            // Writes only this column and LastUpdate by id rather than saving the whole record.
            // The in-memory LastUpdate is not restamped.
            databaseService.Execute(
                "UPDATE StoreManagerInfo SET ZoneNumberAssigned = @Zone, LastUpdate = GETDATE() WHERE StoreManagerInfoId = @Id",
                new { Zone = zone, Id = StoreManagerInfo.StoreManagerInfoId });
            // ZoneNumber, IsZoneOverridden and ZoneToolTip are all derived from the assigned zone,
            // so they are refreshed with it.
            RaisePropertiesChanged(nameof(ZoneNumberAssigned), nameof(ZoneNumber), nameof(IsZoneOverridden), nameof(ZoneToolTip));
        }

        public virtual int? ZoneNumberOverride
    {
        get { return StoreManagerInfo.ZoneNumberOverride; }
        // Zero, negative and null values all become null. Unlike the ZoneNumber setter, an
        // override equal to the assigned zone is kept, and IsZoneOverridden then reports false.
        set { StoreManagerInfo.ZoneNumberOverride = value is > 0 ? value : null; UpdateDatabase(); RaisePropertiesChanged(nameof(ZoneNumberOverride), nameof(ZoneNumber), nameof(IsZoneOverridden), nameof(ZoneToolTip)); }
    }

        public virtual int? StoreGroupID
    {
            get { return StoreManagerInfo.StoreGroupID; }
            set {
            // This value is assigned because the store group is the special value "(Create New...)"
                if (value == -1) {
                    OnCreateStoreGroup?.Invoke(this, EventArgs.Empty);
                    return;
                }

            StoreManagerInfo.StoreGroupID = value;
                // Null is passed as 0, which removes the membership row. The full record is saved
                // only if the membership save succeeded, but the in-memory StoreGroupID stays
                // changed either way.
                if (TrySaveStoreGroupDetail(value ?? 0)) {
                    UpdateDatabase();
                }
                RaisePropertyChanged(nameof(StoreGroupID));
            }
    }

        // Returns true if saved successfully or can save. False otherwise.
        private bool TrySaveStoreGroupDetail(int value) {
            try {
                // The lookup matches POS store numbers case-sensitively; if several rows match,
                // only the first one is changed.
                var storeGroupDetail = databaseService.QueryFirstOrDefault<StoreGroupDetail>(
                "SELECT * FROM StoreGroupDetail WHERE POSStoreNumber COLLATE Latin1_General_CS_AS = @PosStoreNumber",
                new {
                    PosStoreNumber = StoreManagerInfo.PosStoreNumber
                });
                if (storeGroupDetail == null) {
                    // Zero inserts nothing when no membership row exists, and an existing row
                    // with 0 is deleted below.
                    if (value > 0) {
                        // StoreNumber is the POS or the vendor number, chosen by the database
                        // service flag; null becomes an empty string. The Epicor character is
                        // stored only for char-based stores.
                        storeGroupDetail = new StoreGroupDetail()
                        {
                            POSStoreNumber = StoreManagerInfo.PosStoreNumber ?? string.Empty,
                            StoreGroups_ID = value,
                            EpicorStoreNumber = StoreManagerInfo.IsEpicorCharBased ? StoreManagerInfo.EpicorStoreChar?.ToString() : null,
                            LastUpdate = DateTime.Now,
                            StoreNumber = databaseService.StoreGroupDetailStoreNumberIsPosStoreNumber
                                ? StoreManagerInfo.PosStoreNumber ?? string.Empty
                                : VendorStoreNumber ?? string.Empty
                        };
                        databaseService.Insert(storeGroupDetail);
                    }
                } else {
                    // Zero or a negative group id removes the membership, and a positive one moves
                    // the row to that group.
                    if (value <= 0) {
                        databaseService.Delete(storeGroupDetail);
                    } else {
                        storeGroupDetail.StoreGroups_ID = value;
                        storeGroupDetail.LastUpdate = DateTime.Now;
                        databaseService.Update(storeGroupDetail);
                    }
                }
                return true;
            } catch (Exception ex) {
                // The exception is not rethrown, so the caller only sees false.
                logger.LogWarning(ex, "Failed to save StoreGroupDetail for PosStore {PosStoreNumber}", StoreManagerInfo.PosStoreNumber);
            }
            return false;
        }

        public virtual bool Excluded
    {
        get { return StoreManagerInfo.Excluded; }
        // Excluded feeds both CanEdit and StatusLabel, so those are refreshed with it.
        set { StoreManagerInfo.Excluded = value; UpdateDatabase(); RaisePropertiesChanged(nameof(Excluded), nameof(CanEdit), nameof(StatusLabel)); }
    }

    public virtual bool IgnoreRetailForGroupPrice
    {
        get { return StoreManagerInfo.IgnoreRetailForGroupPrice; }
        set { StoreManagerInfo.IgnoreRetailForGroupPrice = value; UpdateDatabase(); RaisePropertyChanged(nameof(IgnoreRetailForGroupPrice)); }
    }

    public virtual bool IsNotFound {
        get { return StoreManagerInfo.IsNotFound; }
        // IsNotFound feeds StatusLabel and CanEdit, so those are refreshed with it.
        set { StoreManagerInfo.IsNotFound = value; UpdateDatabase(); RaisePropertiesChanged(nameof(IsNotFound), nameof(StatusLabel), nameof(CanEdit)); }
    }

    /// <summary>
    /// Status text shown in the grid's dedicated Status column (not the Vendor Store # cell).
    /// </summary>
    public string StatusLabel {
        get {
            // "Not Found" takes precedence. A row with an empty vendor number shows "Needs Setup"
            // only if it is neither excluded nor deleted; otherwise it shows an empty string.
            if (IsNotFound) return "Not Found";
            if (string.IsNullOrEmpty(VendorStoreNumber) && !Excluded && !Deleted) return "Needs Setup";
            return string.Empty;
        }
    }

        public virtual bool Deleted
    {
            // Deleted is derived from DeleteDate. Setting true stamps the current time even if the
            // row is already deleted, and setting false clears the date.
            get { return StoreManagerInfo.DeleteDate != null; }
            set { StoreManagerInfo.DeleteDate = value ? DateTime.Now : null; UpdateDatabase(); RaisePropertiesChanged(nameof(Deleted), nameof(CanEdit), nameof(StatusLabel)); }
        }

        /// <summary>
        /// These are read-only pass-throughs of the record, and no notifications are raised for
        /// them.
        /// </summary>
        public int? CloudStoreId => StoreManagerInfo.CloudStoreId;
        public int? StoreStatus => StoreManagerInfo.StoreStatus;
        public bool? IsPrimaryStore => StoreManagerInfo.IsPrimaryStore;
        public DateTime? StoreStatusLastSync => StoreManagerInfo.StoreStatusLastSync;

    public virtual int? LastCheckSkuCount => StoreManagerInfo.LastCheckSkuCount;

    public virtual DateTime? LastCheckSkuDate => StoreManagerInfo.LastCheckSkuDate;

    public virtual DateTime CreateDate => StoreManagerInfo.CreateDate;

    public virtual DateTime LastUpdate => StoreManagerInfo.LastUpdate;

    public virtual DateTime? DeleteDate => StoreManagerInfo.DeleteDate;

        public virtual bool ProcessImport => StoreManagerInfo.ProcessImport;

    /// <summary>
    /// This flag and StoreGroupsViewModel gate the group-zone cascade. With either unset, or the
    /// group missing or without a zone, zones come from the record alone.
    /// </summary>
    public virtual bool UseStoreGrouping { get; set; }

    public virtual StoreGroupsViewModel StoreGroupsViewModel { get; set; }

    public bool ResetOnImport { get; set; }

    public void UpdateDatabase() {
            // The local LastUpdate is stamped before the save so the saved record carries it.
            StoreManagerInfo.LastUpdate = DateTime.Now;
            // Same cascade as the ZoneNumber getter. The bulk UPDATE affects every row sharing the
            // StoreGroupID, but only this record's in-memory override is changed.
            if (UseStoreGrouping && StoreGroupsViewModel?.StoreGroups?.FirstOrDefault(x => x.ID == StoreGroupID) is { } storeGroup && storeGroup.ZoneNumber is { } groupZone)
                if (groupZone != (StoreManagerInfo.ZoneNumberOverride ?? -1))
                {
                    databaseService.Execute(
                            "UPDATE StoreManagerInfo SET ZoneNumberOverride = @ZoneNumber, LastUpdate = GetDate() WHERE StoreGroupID = @StoreGroupID;",
                            new { ZoneNumber = storeGroup.ZoneNumber, StoreGroupID = storeGroup.ID });
                    StoreManagerInfo.ZoneNumberOverride = storeGroup.ZoneNumber.Value;
                }

                // The full record save includes any override set just above. No notifications are
                // raised here; the callers raise their own.
                databaseService.Update(StoreManagerInfo);
        }

        /// <summary>
        /// Writes cloud-sourced field changes (VendorStoreNumber, RSCCode, ZoneNumber) to the local database.
        /// </summary>
        public void UpdateDatabaseFromCloud() {
        // Unlike UpdateDatabase, this applies no group-zone cascade and saves the record as it
        // stands. A later ZoneNumber read triggered by the notifications can still cascade.
        StoreManagerInfo.LastUpdate = DateTime.Now;
        databaseService.Update(StoreManagerInfo);
        RaisePropertiesChanged(
            nameof(VendorStoreNumber),
            nameof(RSCCode),
            nameof(ZoneNumber),
            nameof(ZoneNumberOverride));
    }
}
