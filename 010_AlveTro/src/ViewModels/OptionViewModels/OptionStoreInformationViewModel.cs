using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.ObriTo;
using AlveTro.ViewModels.OptionViewModels.Base;

using System.Windows;

namespace AlveTro.ViewModels.OptionViewModels
{
    /// <summary>
    /// Store Information settings ViewModel - matches WPF's OptionStoreInformation user control.
    /// Contains: Contact Name, Contact Email, Import Exclude, Primary Store Number, POS System.
    /// </summary>
    [POCOViewModel]
    public class OptionStoreInformationViewModel : OptionsTabViewModelBase, IOptionsTabSettings
    {
        #region Events

        /// <summary>
        /// Fired when POS type changes so parent can update selected section.
        /// </summary>
        public event Action<PointOfSaleSystemTypeEnum>? OnPosTypeChanged;

        #endregion

        #region Services

        private readonly ILogger<OptionStoreInformationViewModel> logger;
        private readonly DatabaseService databaseService;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ILorraBexKnownListService knownListService;
        private readonly IObriToStrategyService obriToStrategyService;

        #endregion

        #region Public Store Info Properties

        public virtual string VendorName { get; set; } = string.Empty;

        #endregion

        #region Privates

        private string contactEmail = string.Empty;
        private string contactName = string.Empty;
        private string importExclude = string.Empty;
        private string primaryStoreNumber = string.Empty;

        private List<PointOfSaleSystem>? posList = default;

        private PointOfSaleSystem? posListSelectedItem = default;

        private RSCDTO? rscListSelectedItem = default;

        private List<VendorDTO>? vendorList = default;

        private VendorDTO? vendorListSelectedItem = default;

        private ObservableCollection<PointOfSaleSystem>? posListCollection = default;

        private ObservableCollection<VendorDTO>? vendorListCollection = default;

        private ObriToItemNumbersOption? obriToItemNumbersSelectedItem = default;

        private List<string> StoreNumbers { get; set; } = new();

        #endregion

        #region Store Grouping

        /// <summary>
        /// Holds a snapshot of all stores that can be logically shown in the 'Stores Available' portion of the UI for store grouping.
        /// There is a known gotcha that recent stores that a user may have added to the WPF StoresPanel that has not been processed 
        /// by 'Round Values' WILL NOT show up in 'Stores Available' when working with Store Grouping.  Alternatively, a user could create another user
        /// account and view 'Stores Available' for that account but not all of the stores may be there as well for the same reason.  Therefore, 
        /// for this software to be highly accurate with Store Grouping, it is recommended that retailers run 'Round Values' so that all of their stores are known and <b>EXAMINE THEIR RESULTS</b>!!! 
        /// </summary>
        private List<StoreGroupDetail> AllStoresGroupDetail = new();

        /// <summary>
        /// The StoreGroups that exist in the local database.
        /// </summary>
        public virtual ObservableCollection<StoreGroup> StoreGroupsCollection { get; set; } = new();

        /// <summary>
        /// The stores contained by the selected StoreGroup.
        /// </summary>
        public virtual ObservableCollection<StoreGroupDetail> StoresInGroupCollection { get; set; } = new();

        /// <summary>
        /// The stores not contained by any StoreGroup.
        /// </summary>
        public virtual ObservableCollection<StoreGroupDetail> StoresAvailableCollection { get; set; } = new();
        #endregion

        #region ObriTo Item Numbers option

        /// <summary>
        /// Options for ObriTo item numbers - either pre-transitioned (7-digit UPC) or transitioned 
        /// (6-digit ObriTo item number).
        /// </summary>
        public sealed record ObriToItemNumbersOption(bool Transitioned, string Name);

        public virtual ObservableCollection<ObriToItemNumbersOption> ObriToItemNumbersOptions { get; } =
            new()
            {
                new ObriToItemNumbersOption(false, "Pre-transition"),
                new ObriToItemNumbersOption(true, "Transitioned")
            };

        #endregion

        #region ObriTo Strategy

        /// <summary>
        /// Program levels offered by the one-click ObriTo strategy creator. The labels match what
        /// ObriTo calls them; the chosen level also decides whether the price-strategy page lists
        /// the strategy as recommended.
        /// </summary>
        public sealed record ObriToLevelOption(ObriToProgramLevel Level, string Name);

        public virtual ObservableCollection<ObriToLevelOption> ObriToLevelOptions { get; } = new()
        {
            new ObriToLevelOption(ObriToProgramLevel.Level1, "Level 1"),
            new ObriToLevelOption(ObriToProgramLevel.Level15, "Level 1.5"),
            new ObriToLevelOption(ObriToProgramLevel.Level2, "Level 2")
        };

        #endregion

        #region CTOR

        public OptionStoreInformationViewModel(
            ILogger<OptionStoreInformationViewModel> logger,
            DatabaseService databaseService,
            ApplicationSettingsService applicationSettingsService,
            ILorraBexKnownListService knownListService,
            IObriToStrategyService obriToStrategyService)
        {
            this.knownListService = knownListService;
            this.obriToStrategyService = obriToStrategyService;
#pragma warning disable IDE0290 // Use primary constructor
            this.applicationSettingsService = applicationSettingsService;
            this.logger = logger;
            this.databaseService = databaseService;
#pragma warning restore IDE0290 // Use primary constructor
        }

        #endregion

        #region IOptionsTabSettings Implementation

        /// <summary>
        /// Initializes the Store Information options tab.
        /// </summary>
        public async Task InitializeAsync(string tabName)
        {
            TabHeader = tabName;
            await LoadSettingsAsync();
        }

        #endregion

        #region Public Properties - Store Information

        /// <summary>
        /// Email address for settlement notifications.
        /// Mirrors: txtContactEmail (TextEdit)
        /// WPF: txtContactEmail.Text = AppSettings.ContactEmail
        /// </summary>
        public virtual string ContactEmail
        {
            get => contactEmail;
            set
            {
                contactEmail = value;
                RaisePropertyChanged(nameof(ContactEmail));
                // Setters persist on every change except while LoadSettingsAsync is filling the
                // fields; without this guard, loading would write each stored value straight back.
                if (!_isLoading)
                {
                    // A null coming from the binding is stored as an empty string, so the settings
                    // service never holds null for this field.
                    applicationSettingsService.ContactEmail = value ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Contact name for settlement report.
        /// Mirrors: txtContactName (TextEdit)
        /// WPF: txtContactName.Text = AppSettings.ContactName
        /// </summary>
        public virtual string ContactName
        {
            get => contactName;
            set
            {
                contactName = value;
                RaisePropertyChanged(nameof(ContactName));
                if (!_isLoading)
                {
                    applicationSettingsService.ContactName = value ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Store numbers to exclude from import (pipe-delimited).
        /// Mirrors: txtImportExclude (TextEdit)
        /// WPF: txtImportExclude.Text = AppSettings.ImportExclude
        /// </summary>
        public virtual string ImportExclude
        {
            get => importExclude;
            set
            {
                importExclude = value;
                RaisePropertyChanged(nameof(ImportExclude));
                // The display text is derived from this value, so it must be re-raised here or the
                // summary line keeps showing the old exclusions.
                RaisePropertyChanged(nameof(ImportExcludeDisplayText));
                if (!_isLoading)
                {
                    // ImportExclude is kept by DatabaseService rather than the application
                    // settings service, unlike the other store fields on this tab.
                    databaseService.ImportExclude = value ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Human-readable representation of <see cref="ImportExclude"/>. Single-character entries
        /// are treated as POS system store chars and rendered as the corresponding POS name;
        /// anything longer is assumed to be a vendor store number and shown verbatim.
        /// </summary>
        public string ImportExcludeDisplayText
        {
            get
            {
                // When Store Manager or the Epicor Import Manager owns exclusions, the message set
                // in LoadEpicorVisibility replaces any parsing of the stored value.
                if (!IsImportExcludeEnabled)
                {
                    return importExcludeDisabledMessage;
                }

                if (string.IsNullOrWhiteSpace(importExclude))
                {
                    return "No stores excluded. Enter store chars or vendor store numbers separated by |";
                }

                // Empty segments are dropped, so "1||A|" yields two entries and a value made only
                // of pipes shows the same message as an empty one.
                var entries = importExclude
                    .Split('|')
                    .Where(s => s.Length > 0)
                    .ToList();
                // Reached when the string is non-blank but holds only separators, such as "|||".
                if (entries.Count == 0)
                {
                    return "No stores excluded. Enter store chars or vendor store numbers separated by |";
                }

                // A one-character entry is mapped through PosStoreCharHelper; any longer entry is
                // shown as typed. For example "A|0042" gives "Excluding: " + the label for 'A' +
                // ", 0042".
                var displayParts = entries.Select(e => e.Length == 1
                    ? PosStoreCharHelper.ToDisplayLabel(e[0])
                    : e);
                return "Excluding: " + string.Join(", ", displayParts);
            }
        }

        /// <summary>
        /// Primary store number.
        /// Mirrors: txtPrimaryStoreNumber (TextEdit)
        /// WPF: txtPrimaryStoreNumber.Text = AppSettings.StoreNumber
        /// </summary>
        public virtual string PrimaryStoreNumber
        {
            get => primaryStoreNumber;
            set
            {
                primaryStoreNumber = value;
                RaisePropertyChanged(nameof(PrimaryStoreNumber));
                if (!_isLoading)
                {
                    applicationSettingsService.StoreNumber = value ?? string.Empty;
                }
            }
        }

        #endregion

        #region POS System

        /// <summary>
        /// List of available POS systems.
        /// Mirrors: cbPOSList.ItemsSource
        /// WPF: cbPOSList.ItemsSource = PointOfSaleSystemList
        /// </summary>
        public virtual ObservableCollection<PointOfSaleSystem> POSList
        {
            get
            {
                // The list is built once and cached, so later changes to PointOfSale.SystemList
                // are not picked up by this instance.
                if (posListCollection == null)
                {
                    posList = PointOfSale.SystemList.ToList();
                    posListCollection = new ObservableCollection<PointOfSaleSystem>(posList);
                }
                return posListCollection;
            }
        }

        /// <summary>
        /// Currently selected POS system.
        /// Mirrors: cbPOSList.SelectedItem
        /// WPF: cbPOSList.SelectedItem = PointOfSaleSystemList.FirstOrDefault(x => x.PointOfSaleSystemType == AppSettings.PointOfSaleSystemType)
        /// </summary>
        public virtual PointOfSaleSystem POSListSelectedItem
        {
            get
            {
                // Lazily matched to the stored POS type on first read. FirstOrDefault can still
                // return null, and the null-forgiving return passes that null on to the binding.
                if (posListSelectedItem == null)
                {
                    posListSelectedItem = POSList.FirstOrDefault(x => x.PointOfSaleSystemType == applicationSettingsService.PointOfSaleSystemType);
                }
                return posListSelectedItem!;
            }
            set
            {
                // A null from the combo box is ignored, so the previous selection stays and
                // nothing is persisted.
                if (value != null)
                {
                    posListSelectedItem = value;
                    RaisePropertyChanged(nameof(POSListSelectedItem));

                    // Sync to AppSettings when user changes selection
                    if (!_isLoading && value.PointOfSaleSystemType != applicationSettingsService.PointOfSaleSystemType)
                    {
                        applicationSettingsService.PointOfSaleSystem = new PointOfSaleSystem(value.PointOfSaleSystemType);
                        OnPosTypeChanged?.Invoke(value.PointOfSaleSystemType);
                    }
                }
            }
        }
        #endregion

        #region RSC

        /// <summary>
        /// List of available RSC codes for the selected vendor.
        /// Mirrors: cbRSCList.ItemsSource
        /// WPF: cbRSCList.ItemsSource = RSCList
        /// </summary>
        public virtual ObservableCollection<RSCDTO>? RSCList { get; set; }

        /// <summary>
        /// Whether RSC list is enabled (a vendor with RSCs is selected).
        /// Mirrors: cbRSCList.IsEnabled
        /// </summary>
        public virtual bool RSCListIsEnabled { get; set; }

        /// <summary>
        /// Currently selected RSC item.
        /// Mirrors: cbRSCList.SelectedItem
        /// WPF: cbRSCList.SelectedItem = RSCList.FirstOrDefault(x => x.Code == AppSettings.RSC)
        /// </summary>
        public virtual RSCDTO? RSCListSelectedItem
        {
            get
            {
                // Returns the instance from the current RSCList with the same Code, so the combo
                // box gets a reference it contains after the list is rebuilt. If no item matches,
                // the old object is kept.
                if (RSCList != null && rscListSelectedItem != null)
                {
                    var newSelectedItem = RSCList.FirstOrDefault(x => x.Code == rscListSelectedItem.Code);
                    if (newSelectedItem != null)
                    {
                        rscListSelectedItem = newSelectedItem;
                    }
                }
                return rscListSelectedItem;
            }
            set
            {
                rscListSelectedItem = value;
                RaisePropertiesChanged(nameof(RSCListSelectedItem));

                // Sync to AppSettings when user changes selection
                if (!_isLoading && value != null && value.Code != applicationSettingsService.RSC)
                {
                    applicationSettingsService.RSC = value.Code;
                }
            }
        }

        /// <summary>
        /// Whether multiple RSC checkbox is enabled (Wholesale Connections only).
        /// Mirrors: wtCBMultipleRSC.IsEnabled
        /// </summary>
        public virtual bool RSCMultipleCheckboxIsEnabled { get; set; }

        /// <summary>
        /// Whether multiple RSC mode is checked.
        /// Mirrors: wtCBMultipleRSC.IsChecked
        /// </summary>
        public virtual bool RSCMultipleIsChecked { get; set; }

        /// <summary>
        /// Change hook for <see cref="RSCMultipleIsChecked"/>; nothing needs to happen here.
        /// </summary>
        protected void OnRSCMultipleIsCheckedChanged()
        {
        }
        #endregion

        #region Store Grouping Properties

        /// <summary>
        /// Whether to use store grouping.  Stores excluded via ImportExclude never participate as group members regardless of this setting.
        /// </summary>
        public virtual bool UseStoreGrouping { get; set; } = false;

        /// <summary>
        /// The Selected StoreGroup in the 'Store Groups' grid
        /// </summary>
        public virtual StoreGroup SelectedStoreGroup { get; set; } = null!;

        /// <summary>
        /// The Selected Store in the 'Members' grid
        /// </summary>
        public virtual StoreGroupDetail SelectedStoreInGroup { get; set; } = null!;

        /// <summary>
        /// The Selected Store in the 'Stores Available' grid
        /// </summary>
        public virtual StoreGroupDetail SelectedStoreAvailable { get; set; } = null!;

        /// <summary>
        /// React to the toggling of UseStoreGrouping checkbox
        /// </summary>
        protected async void OnUseStoreGroupingChanged()
        {
            try
            {
                if (!_isLoading)
                {
                    // Persisted as the bool's string form ("True" or "False") under
                    // SQLStoreGroups, and only after loading has finished.
                    applicationSettingsService.SetValue(ApplicationSettingKey.SQLStoreGroups, UseStoreGrouping.ToString());
                }

                if (UseStoreGrouping)
                    {
                        // The setup must run first: it builds AllStoresGroupDetail, which
                        // LoadStoresInGroup uses to find members when a group is selected.
                        await LoadStoreGroupSetupAsync();                    
                        LoadStoreGroups();
                    }                
                else
                    {                        
                        // Replaced with empty collections rather than cleared, so the grids rebind
                        // to fresh empty sources when grouping is turned off.
                        StoreGroupsCollection = new ObservableCollection<StoreGroup>();
                        StoresInGroupCollection = new ObservableCollection<StoreGroupDetail>();
                        StoresAvailableCollection = new ObservableCollection<StoreGroupDetail>();
                    }
            }
            catch (Exception ex)
            {
                // As an async void handler, any exception that escapes would be raised on the UI
                // context, so everything is logged here instead.
                logger?.LogError(ex, "Error in OnUseStoreGroupingChanged");
            }
        }

        protected void OnSelectedStoreGroupChanged()
        {
            LoadStoresInGroup();
        }
        #endregion

        #region Vendor

        /// <summary>
        /// List of available vendors from Known Lists data.
        /// Mirrors: cbVendorList.ItemsSource
        /// WPF: cbVendorList.ItemsSource = VendorList
        /// </summary>
        public virtual ObservableCollection<VendorDTO> VendorList
        {
            get
            {
                if (vendorListCollection == null)
                {
                    // "Unknown" with MMID 0 is always the first entry, and it stays in place ahead
                    // of the name-sorted vendors.
                    vendorList = new List<VendorDTO>
                    {
                        new VendorDTO()
                        {
                            Name = "Unknown",
                            MMID = 0
                        }
                    };

                    // Populate from Known Lists (matches WPF LoadVendorList)
                    var vendors = knownListService.Vendors;
                    vendorList.AddRange(vendors.OrderBy(x => x.Name));

                    vendorListCollection = new ObservableCollection<VendorDTO>(vendorList);
                }
                return vendorListCollection;
            }
        }

        /// <summary>
        /// Currently selected vendor.
        /// Mirrors: cbVendorList.SelectedItem
        /// WPF: cbVendorList.SelectedItem = VendorList.FirstOrDefault(x => x.VendorID == AppSettings.PrimaryVendorId)
        /// </summary>
        public virtual VendorDTO? VendorListSelectedItem
        {
            get
            {
                if (vendorListSelectedItem == null)
                {
                    // Falls back to the first entry, the "Unknown" placeholder, when no vendor
                    // matches PrimaryVendorId.
                    vendorListSelectedItem = VendorList.FirstOrDefault(x => x.VendorID == applicationSettingsService.PrimaryVendorId)
                                          ?? VendorList.FirstOrDefault();
                    // Reading the selected vendor for the first time also builds the RSC list.
                    // LoadRSCList reads this property back, but by then the field is already set,
                    // so it does not recurse.
                    LoadRSCList();
                }
                return vendorListSelectedItem;
            }
            set
            {
                vendorListSelectedItem = value;
                // The RSC list must be rebuilt before the notification, so the raised RSCList
                // reflects the new vendor's codes.
                LoadRSCList();
                RaisePropertiesChanged(nameof(VendorListSelectedItem), nameof(RSCList), nameof(IsObriToVendor));

                // Sync vendor to AppSettings when user changes selection
                if (!_isLoading && value != null)
                {
                    if (value.VendorID != applicationSettingsService.PrimaryVendorId)
                    {
                        // Only LorraBexVendor is written here; the comparison above checks VendorID
                        // against PrimaryVendorId.
                        applicationSettingsService.LorraBexVendor = value.LorraBexVendor;
                        // Parent ViewModel will show vendor change dialog when Apply is clicked
                        RequiresVendorKeyingRebuild = true;
                    }
                }
            }
        }

        public virtual ObriToItemNumbersOption? ObriToItemNumbersSelectedItem
        {
            get => obriToItemNumbersSelectedItem;
            set
            {
                obriToItemNumbersSelectedItem = value;
                RaisePropertyChanged(nameof(ObriToItemNumbersSelectedItem));

                // Sync to AppSettings when user changes selection
                if (!_isLoading && value != null && value.Transitioned != applicationSettingsService.IsObriToTransitioned())
                {
                    applicationSettingsService.SetObriToTransitioned(value.Transitioned);
                    // Parent ViewModel will show vendor change dialog when Apply is clicked
                    RequiresVendorKeyingRebuild = true;
                }
            }
        }

        #endregion

        #region ObriTo Strategy

        private void LoadObriToItemNumbers()
        {
            bool transitioned = applicationSettingsService.IsObriToTransitioned();
            // First throws if no option matches, but the two options cover both bool values, so it
            // always finds one.
            obriToItemNumbersSelectedItem = ObriToItemNumbersOptions.First(x => x.Transitioned == transitioned);

            // Default the level picker to Level 1.5 (the common program level) without dirtying it.
            ObriToLevelSelectedItem ??= ObriToLevelOptions[1];

            RaisePropertiesChanged(nameof(ObriToItemNumbersSelectedItem), nameof(IsObriToVendor));
        }

        /// <summary>
        /// The program level picked in the panel that the one-click strategy creator uses.
        /// A create-time choice, not part of the Apply/Cancel settings flow.
        /// </summary>
        public virtual ObriToLevelOption? ObriToLevelSelectedItem { get; set; }

        /// <summary>
        /// Adds the ObriTo strategy for the chosen program level: a single 'Regular' step that
        /// prices each item at its level's discount off MSRP, saved Inactive so Level 2/3 dealers get a
        /// ready-to-review starting point without silently repricing items. Unfinished by design (no
        /// rounding) - the message says so; the user adds their own steps and picks one active.
        /// </summary>
        [Command]
        public async Task CreateObriToStrategyAsync()
        {
            // When no level is picked, this falls back to index 1, the Level 1.5 entry.
            ObriToLevelOption option = ObriToLevelSelectedItem ?? ObriToLevelOptions[1];
            Result<string> result = await obriToStrategyService.CreateAsync(option.Level);

            if (result.IsSuccess)
            {
                System.Windows.MessageBox.Show(
                    $"Added the strategy '{result.Value}'. It prices every item at its ObriTo {option.Name}. " +
                    "Edit the step to turn on rounding (usually TV-1), choose it as your active strategy when you are ready, and add your own steps after it.",
                    "ObriTo Strategy",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(result.ErrorMessage, "ObriTo Strategy", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Whether ObriTo item numbers controls should be enabled (ObriTo vendor selected).
        /// WPF disables the item numbers list when anything but ObriTo
        /// is selected.
        /// </summary>
        public virtual bool IsObriToVendor => VendorListSelectedItem?.VendorID == 2;

        #endregion

        #region Epicor

        /// <summary>
        /// True when the POS is Epicor Eagle and the 3-digit code mode is enabled.
        /// </summary>
        public virtual bool IsEpicorThreeDigitMode { get; set; }

        /// <summary>
        /// True when the current POS system type is Epicor Eagle.
        /// </summary>
        public virtual bool IsEpicorPosType { get; set; }

        /// <summary>
        /// True when store grouping is managed by Store Manager (Epicor, Aptean Or Syzygy POS systems).
        /// </summary>
        public virtual bool StoreGroupingManagedInStoreManager { get; set; }

        /// <summary>
        /// True when the POS is Epicor Eagle and the 3-digit code mode is NOT enabled.
        /// </summary>
        public virtual bool IsEpicorNonThreeDigitMode { get; set; }

        #endregion

        #region Load / Save

        /// <summary>
        /// Loads settings from AppSettings service.
        /// Mirrors WPF pattern: SetStoreInformationUI() in Options form.
        /// </summary>
        public async Task LoadSettingsAsync()
        {
            IsBusy = true;
            // Set before any property is assigned, so the setters below do not write back to
            // settings; it is cleared in the finally block even if loading throws.
            _isLoading = true;

            try
            {
                ContactName = applicationSettingsService.ContactName;
                ContactEmail = applicationSettingsService.ContactEmail;
                // StoreNumber may be null, so it is turned into an empty string before it reaches
                // the text box.
                PrimaryStoreNumber = applicationSettingsService.StoreNumber ?? string.Empty;

                // Bind Store Grouping settings
                UseStoreGrouping = applicationSettingsService.GetValue(ApplicationSettingKey.SQLStoreGroups, false);

                // Load ImportExclude via DatabaseService
                ImportExclude = databaseService.ImportExclude;

                LoadLicenseSummary();
                // Must run before anything raises ImportExcludeDisplayText for the last time,
                // because it sets the enabled flag and the message that the text depends on.
                LoadEpicorVisibility();

                // Select vendor - find matching or default (don't just pick first)
                vendorListSelectedItem = VendorList.FirstOrDefault(x => x.VendorID == applicationSettingsService.PrimaryVendorId)
                                        ?? VendorList.FirstOrDefault();

                // Reset backing field without firing PropertyChanged - RaisePropertiesChanged below
                // notifies UI. This avoids the getter's auto-init (RSCListSelectedItem) and a
                // double-write to applicationSettingsService.RSC during load.
                rscListSelectedItem = null;
                // The vendor field must be set first, because LoadRSCList filters RSCs by the
                // selected vendor.
                LoadRSCList();
                LoadObriToItemNumbers();

                // Load Store Group data
                if (UseStoreGrouping)
                {
                    await LoadStoreGroupSetupAsync();
                    LoadStoreGroups();
                }
                else
                {
                    StoreGroupsCollection = new ObservableCollection<StoreGroup>();
                    StoresInGroupCollection = new ObservableCollection<StoreGroupDetail>();
                    StoresAvailableCollection = new ObservableCollection<StoreGroupDetail>();
                }

                // With no arguments this raises a change for every property, so bindings to the
                // fields set directly above are refreshed.
                RaisePropertiesChanged();
                logger.LogDebug("Store Information settings loaded");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading Store Information settings");
            }
            finally
            {
                _isLoading = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Setters persist each field directly to AppSettingsService after load, so there is
        /// nothing to flush at Apply time. Kept for callers that still expect a save step.
        /// </summary>
        public Task SaveSettingsAsync()
        {
            return Task.CompletedTask;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Command to add a selected store from 'Stores Available' to the selected group.
        /// </summary>
        [Command]
        public void AddToGroup()
        {
            // Both a group and a store must be selected; otherwise the command logs a warning and
            // makes no change.
            if (SelectedStoreGroup == null)
            {
                logger?.LogWarning("AddToGroup: No group selected");
                return;
            }

            if (SelectedStoreAvailable == null)
            {
                logger?.LogWarning("AddToGroup: No store selected");
                return;
            }

            try
            {
                StoreGroup selectedGroup = SelectedStoreGroup;
                StoreGroupDetail selectedStore = SelectedStoreAvailable;
                // The group is looked up by name, so a group shown in the grid but not yet saved
                // is inserted on first use and gets its generated ID.
                StoreGroup? existingGroup = databaseService.QueryFirstOrDefault<StoreGroup>(
                    "SELECT * FROM StoreGroups WHERE GroupName = @GroupName",
                    new { GroupName = selectedGroup.GroupName });

                if (existingGroup == null)
                {
                    existingGroup = new StoreGroup
                    {
                        CreateDate = DateTime.Now,
                        GroupName = selectedGroup.GroupName
                    };
                    databaseService.Insert(existingGroup);
                    // The new ID is copied back to the grid item so later member queries and
                    // RemoveFromGroup use the saved row.
                    selectedGroup.ID = existingGroup.ID;
                }

                StoreGroupDetail? existingDetail = databaseService.QueryFirstOrDefault<StoreGroupDetail>(
                    "SELECT * FROM StoreGroupDetail WHERE StoreGroups_ID=@ID AND StoreNumber=@StoreNumber",
                    new { ID = existingGroup.ID, StoreNumber = selectedStore.StoreNumber });

                // A row with the same group and store number is not inserted twice.
                if (existingDetail == null)
                {
                    existingDetail = new StoreGroupDetail
                    {
                        StoreGroups_ID = existingGroup.ID,
                        StoreNumber = selectedStore.StoreNumber,
                        POSStoreNumber = selectedStore.StoreNumber
                    };
                    databaseService.Insert(existingDetail);
                }

                // If the member row already existed with a null POSStoreNumber, backfill from StoreNumber.
                if (existingDetail.POSStoreNumber == null)
                {
                    existingDetail.POSStoreNumber = existingDetail.StoreNumber;
                    databaseService.Update(existingDetail);
                }

                // The grids are only updated after the database writes succeed. On an exception
                // the store stays where it was.
                StoresAvailableCollection.Remove(selectedStore);
                StoresInGroupCollection.Add(selectedStore);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error adding store to group");
            }
        }

        [Command]
        public void RemoveFromGroup()
        {
            if (SelectedStoreGroup == null)
            {
                logger?.LogWarning("RemoveFromGroup: No group selected");
                return;
            }

            if (SelectedStoreInGroup == null)
            {
                logger?.LogWarning("RemoveFromGroup: No store selected");
                return;
            }

            try
            {
                StoreGroup selectedGroup = SelectedStoreGroup;
                StoreGroupDetail selectedStore = SelectedStoreInGroup;

                StoreGroupDetail? existingDetail = databaseService.QueryFirstOrDefault<StoreGroupDetail>(
                    "SELECT * FROM StoreGroupDetail WHERE StoreGroups_ID=@ID AND StoreNumber=@StoreNumber",
                    new { ID = selectedGroup.ID, StoreNumber = selectedStore.StoreNumber });

                // A missing member row is tolerated; the grids are still updated below.
                if (existingDetail != null)
                {
                    databaseService.Delete(existingDetail);
                }

                List<StoreGroupDetail>? detailsInGroup = databaseService.Query<StoreGroupDetail>(
                    "SELECT * FROM StoreGroupDetail WHERE StoreGroups_ID=@ID",
                    new { ID = selectedGroup.ID });

                // A group left with no members is deleted from both the grid and the database. The
                // group row is looked up by name, as in AddToGroup.
                if (detailsInGroup == null || detailsInGroup.Count == 0)
                {
                    StoreGroup? existingGroup = databaseService.QueryFirstOrDefault<StoreGroup>(
                        "SELECT * FROM StoreGroups WHERE GroupName = @GroupName",
                        new { GroupName = selectedGroup.GroupName });

                    if (existingGroup != null)
                    {
                        StoreGroupsCollection.Remove(selectedGroup);
                        databaseService.Delete(existingGroup);
                    }
                }

                StoresInGroupCollection.Remove(selectedStore);
                StoresAvailableCollection.Add(selectedStore);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error removing store from group");
            }
        }
        #endregion

        #region Editing Flags

        private string importExcludeDisabledMessage = string.Empty;
        public virtual bool IsImportExcludeEnabled { get; set; } = true;

        #endregion

        #region Private Methods

        /// <summary>
        /// A failure reading the license is logged as a warning and leaves the summary blank rather
        /// than stopping the rest of the load.
        /// </summary>
        private void LoadLicenseSummary()
        {
            try
            {
                var license = applicationSettingsService.ApplicationLicense;
                if (license != null)
                {
                    var storeInfo = $"{license.StoreCount} store(s)";
                    var expirationInfo = $"Expires: {license.ExpirationDate:MM/dd/yyyy}";

                    LicenseSummaryText = $"License: {storeInfo}\n{expirationInfo}";
                }
                else
                {
                    LicenseSummaryText = "No license information available.";
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Unable to load license summary");
                LicenseSummaryText = string.Empty;
            }
        }

        public virtual string LicenseSummaryText { get; set; } = string.Empty;

        #endregion

        #region Private Methods - Epicor Visibility

        /// <summary>
        /// Evaluates editing flags based on POS type and configuration.
        /// </summary>
        private void LoadEpicorVisibility()
        {
            var posType = applicationSettingsService.PointOfSaleSystemType;
            bool isEpicor = posType == PointOfSaleSystemTypeEnum.Epicor;
            bool is3Digit = applicationSettingsService.GetValue(ApplicationSettingKey.OperatingSystem3DigitInfo, false);
            bool useMySqlImportManager = databaseService.UseMySqlImportManager;

            IsEpicorThreeDigitMode = isEpicor && is3Digit;
            IsEpicorPosType = isEpicor;
            // Epicor, Aptean and Syzygy Store Manager rows that own store grouping
            StoreGroupingManagedInStoreManager = isEpicor || posType == PointOfSaleSystemTypeEnum.FastIntegrated || posType == PointOfSaleSystemTypeEnum.Syzygy;
            IsEpicorNonThreeDigitMode = isEpicor && !is3Digit;

            // Store Manager rows lock the ImportExclude field so the user is pointed at the right tool.
            if (databaseService.UseStoreManagerInfo)
            {
                IsImportExcludeEnabled = false;
                importExcludeDisabledMessage = "Excluded stores are managed in Store Manager";
            }
            else if (isEpicor && useMySqlImportManager)
            {
                IsImportExcludeEnabled = false;
                importExcludeDisabledMessage = "Excluded stores are set in Epicor Import Manager";
            }
            else
            {
                IsImportExcludeEnabled = true;
                importExcludeDisabledMessage = string.Empty;
            }

            // Raised here because the display text depends on the flag and message that were just
            // set.
            RaisePropertyChanged(nameof(ImportExcludeDisplayText));
        }
        #endregion

        #region Private Methods

        private void LoadRSCList()
        {
            try
            {
                var rscs = new List<RSCDTO>();
                if (VendorListSelectedItem != null)
                {
                    // Query RSCs from Known Lists data (matches WPF LoadRSCList)
                    rscs = knownListService.RSCs
                        .Where(x => x.VendorID == VendorListSelectedItem.VendorID)
                        .OrderBy(x => x.DisplayName)
                        .ToList();

                    if (rscs.Count > 0)
                    {
                        RSCListIsEnabled = true;

                        // Wholesale Connections = VendorID 3 allows multiple RSCs
                        if (VendorListSelectedItem.VendorID == 3)
                        {
                            RSCMultipleCheckboxIsEnabled = true;
                            RSCMultipleIsChecked = false;
                        }
                        else
                        {
                            RSCMultipleCheckboxIsEnabled = false;
                            RSCMultipleIsChecked = false;
                        }
                        RSCList = new ObservableCollection<RSCDTO>(rscs);
                        // Goes through the setter. During load the _isLoading guard stops this
                        // selection from being persisted.
                        RSCListSelectedItem = RSCList.FirstOrDefault(x => x.Code == applicationSettingsService.RSC);
                    }
                    else
                    {
                        // When the vendor has no RSCs, the old RSCList is left in place; only the
                        // selection and the enabled flags are reset.
                        RSCListSelectedItem = null;
                        RSCListIsEnabled = false;
                        RSCMultipleCheckboxIsEnabled = false;
                        RSCMultipleIsChecked = false;
                    }
                }
                else
                {
                    RSCListSelectedItem = null;
                    RSCListIsEnabled = false;
                    RSCMultipleCheckboxIsEnabled = false;
                    RSCMultipleIsChecked = false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        private async Task LoadStoreGroupSetupAsync()
        {
            // Store numbers from settings are read only once. Later calls only add processed
            // stores not yet in the list, so the list only ever grows.
            if (StoreNumbers.Count == 0)
            {
                var appStoreNumbers = applicationSettingsService.StoreNumberList;
                StoreNumbers = appStoreNumbers ?? new List<string>();
            }

            // Add processed stores
            var processed = (await databaseService.FindAsync<ImportProcessing>()).ToList();
            foreach (var prc in processed)
            {
                // Duplicates are skipped, so a store that appears in both settings and processing
                // history appears once.
                if (!StoreNumbers.Contains(prc.POSStoreNumber))
                {
                    StoreNumbers.Add(prc.POSStoreNumber);
                }
            }

            // New StoreGroupDetail objects are created on every call, so references held by the
            // grids from a previous load no longer match the ones in this list.
            AllStoresGroupDetail = new List<StoreGroupDetail>();
            foreach (string sg in StoreNumbers)
            {
                AllStoresGroupDetail.Add(new StoreGroupDetail { StoreNumber = sg });
            }

            var storesAvailableList = new List<StoreGroupDetail>();

            var storeGroupDetails = (await databaseService.FindAsync<StoreGroupDetail>()).ToList();

            foreach (var sg in AllStoresGroupDetail)
            {
                // A store is available only if it is not in any group. Membership is matched by
                // StoreNumber across all groups.
                if (storeGroupDetails.FirstOrDefault(x => x.StoreNumber == sg.StoreNumber) == null)
                {
                    storesAvailableList.Add(sg);
                }
            }

            StoresAvailableCollection = new ObservableCollection<StoreGroupDetail>(storesAvailableList);
        }

        private void LoadStoreGroups()
        {
            try
            {
                // When the MySQL Import Manager is in use, the group grid is left as it is and no
                // groups are loaded from the local table.
                if (databaseService.UseMySqlImportManager)
                {
                    return;
                }

                var dtStoreGroups = databaseService.Query<StoreGroup>("SELECT * FROM StoreGroups");
                StoreGroupsCollection = new ObservableCollection<StoreGroup>(dtStoreGroups ?? new List<StoreGroup>());
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error loading store groups");
            }
        }

        private void LoadStoresInGroup()
        {
            if (SelectedStoreGroup == null)
            {
                StoresInGroupCollection = new ObservableCollection<StoreGroupDetail>();
                return;
            }

            try
            {
                List<StoreGroupDetail> allDetail = databaseService.Query<StoreGroupDetail>("SELECT * FROM StoreGroupDetail") ?? new List<StoreGroupDetail>();
                var storesInGroup = new List<StoreGroupDetail>();

                foreach (var sg in allDetail.Where(x => x.StoreGroups_ID == SelectedStoreGroup.ID))
                {
                    // Members whose store number is not in AllStoresGroupDetail are not shown,
                    // even though their rows remain in the database.
                    var thisStore = AllStoresGroupDetail.FirstOrDefault(x => x.StoreNumber == sg.StoreNumber);
                    if (thisStore != null)
                    {
                        storesInGroup.Add(thisStore);
                    }
                }

                StoresInGroupCollection = new ObservableCollection<StoreGroupDetail>(storesInGroup);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error loading stores in group");
            }
        }
        #endregion
    }
}
