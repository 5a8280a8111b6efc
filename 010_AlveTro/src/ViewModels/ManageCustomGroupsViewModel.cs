namespace AlveTro.ViewModels;

using Common.Helper;
using Common.Models.DapperModels;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Microsoft.Extensions.Logging;
using Models;
using Services;
using Services.ConfigurationServices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Common;
using Common.Enums;
using Common.Services;
using Extensions;
using Dapper.FastCrud;
using Enums = Common.Enums;
using Services = Services;
using DataImport.Abstractions;

/// <summary>
/// Manages the custom pricing groups that below-rule Skus are sorted into.
/// </summary>
[POCOViewModel]
public class ManageCustomGroupsViewModel : ViewModelBase, IDocumentContent, IDisposable
{
    /// <summary>
    /// Repository service for database operations.
    /// </summary>
    private readonly DatabaseService databaseService;

    /// <summary>
    /// Service for progress updates.
    /// </summary>
    private readonly IProgressService progressService;
    /// <summary>
    /// Service for pricing strategies.
    /// </summary>
    private readonly IPricingStrategyService pricingStrategyService;
    /// <summary>
    /// Logger instance for logging information, warnings, and errors.
    /// </summary>
    private readonly ILogger<ManageCustomGroupsViewModel> logger;

    /// <summary>
    /// Service for rounding schemes related to the current product line.
    /// </summary>
    /// <remarks>This service provides access to rounding schemes that are used to calculate the increments in prices to round to.</remarks>
    private readonly IRoundingSchemeService roundingSchemeService;
    /// <summary>
    /// UI thread dispatcher for marshaling property notifications from background threads.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher;

    /// <summary>
    /// Represents a delegate that creates a new instance of the <see cref="CustomGroupViewModel"/> class.
    /// </summary>
    private readonly CustomGroupViewModelFactoryDelegate customGroupViewModelFactory;

    /// <summary>
    /// Service for managing custom groups.
    /// </summary>
    private readonly ICustomGroupsService customGroupsService;

    /// <summary>
    /// Service for creating backups.
    /// </summary>
    private readonly IBackupService backupService;

    /// <summary>
    /// Service for updating price levels.
    /// </summary>
    private readonly IPriceLevelListService priceLevelListService;

    /// <summary>
    /// Service for retrieving application settings from the local store.
    /// </summary>
    private readonly ApplicationSettingsService applicationSettingsService;

    /// <summary>
    /// Updates the splash screen while long-running operations execute in the background.
    /// </summary>
    private readonly IProgressUpdaterService progressUpdater;

    /// <summary>
    /// Imports Excel Sku lists, honouring any explicit SKU / ALTERNATE SKU column naming.
    /// </summary>
    private readonly IExcelBcpImporter excelImporter;

    /// <summary>Currently selected custom group.</summary>
    CustomGroupViewModel selectedGroup;

    /// <summary>
    /// True once the user has answered "Cancel" about recovering a price level from a group name,
    /// so the questions stop for the rest of this dialog.
    /// </summary>
    private bool suppressPriceLevelFixPrompts;

    /// <summary>
    /// Debounces the busy notifications raised by the progress service.
    /// </summary>
    private readonly Common.Helper.Debouncer busyDebouncer;

    /// <summary>Message box service, looked up on first use.</summary>
    private IMessageBoxService messageBoxService;

    /// <summary>True once the check run after the view has loaded was queued.</summary>
    private bool viewLoadedHandled;

    private const string WillNotPricePrefix = "This group will not price anything";

    /// <summary>
    /// Gets or sets the message displayed when the UI is busy.
    /// </summary>
    public virtual string BusyMessage { get; set; } = "Please wait...";

    /// <summary>
    /// Gets or sets the header text for the Resolve Unassigned menu item. Reflects the live count of offending groups.
    /// </summary>
    public virtual string ResolveUnassignedHeader { get; set; } = "Resolve Unassigned";

    /// <summary>
    /// Table objects to look through in order that we want to find Item number (Sku) in and get Sku first if it is the Primary Sku or ALT Sku.
    /// </summary>
    private List<string> mainTableNamesToSearch = [];

    /// <summary>
    /// Groups the user answered "No" to about recovering a price level, left alone for the rest of this dialog.
    /// </summary>
    private readonly HashSet<int> declinedPriceLevelFixes = [];

    public ManageCustomGroupsViewModel(
        ILogger<ManageCustomGroupsViewModel> logger,
        DatabaseService databaseService,
        IProgressService progressService,
        ApplicationSettingsService applicationSettingsService,
        IBackupService backupService,
        System.Windows.Threading.Dispatcher dispatcher,
        IPriceLevelListService priceLevelListService,
        CustomGroupViewModelFactoryDelegate customGroupViewModelFactory,
        ICustomGroupsService customGroupsService,
        IPricingStrategyService pricingStrategyService,
        IKnownRoundingSchemeService knownRoundingSchemeService,
        IRoundingSchemeService roundingSchemeService,
        IExcelBcpImporter excelImporter
        )
    {
        this.excelImporter = excelImporter;
        this.customGroupViewModelFactory = customGroupViewModelFactory;
        this.dispatcher = dispatcher;
        this.roundingSchemeService = roundingSchemeService;
        this.logger = logger;
        this.pricingStrategyService = pricingStrategyService;
        this.applicationSettingsService = applicationSettingsService;
        this.databaseService = databaseService;
        this.customGroupsService = customGroupsService;
        this.priceLevelListService = priceLevelListService;
        this.backupService = backupService;

        // Subscribe to active strategy changed event
        pricingStrategyService.ActiveStrategyChanged += OnActiveStrategyChanged;

        this.progressService = progressService;
        this.progressService.OnProgressEvent += OnProgressServiceEventHandler;
        (progressUpdater, busyDebouncer) = this.progressService.GetProgressUpdaterConfiguration(nameof(ManageCustomGroupsViewModel));
        // Busy notifications from these sources are also shown on this window, so their background
        // work turns on this view's busy indicator.
        busyDebouncer.AddSourceListener(nameof(BackupService), nameof(KnownRoundingSchemeService), nameof(CustomGroupsService), nameof(PricingStrategyService));
    }

    /// <summary>
    /// Handles changes to the active pricing strategy by reinitializing.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="newStrategy">The new active strategy.</param>
    private async void OnActiveStrategyChanged(object sender, string newStrategy)
    {
        logger.LogInformation("ActiveStrategyChanged event fired for custom groups: {Strategy}", newStrategy);
        try
        {
            // Yields so the handler returns to the raiser before the reload starts, and the
            // strategy switch finishes its own work first.
            await Task.Yield();
            await InitializeManageCustomGroupsViewModelAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error initializing custom groups after strategy change to '{Strategy}'", newStrategy);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether an operation is currently in progress that requires the user interface to remain busy. This may be a backup operation, an upload to the cloud, or processing the strategy.
    /// </summary>	
    public virtual bool IsBusy { get; set; }

    private void OnProgressServiceEventHandler(object sender, ProgressActionEventArgs e)
    {
        // Bursts of progress events are collapsed by the debouncer before anything is marshalled.
        // Only the debounced callback reaches the UI thread.
        busyDebouncer.Debounce(e, args =>
        {
            // WPF property changes must be raised on the owning UI thread. Progress events
            // can originate on thread-pool continuations, where WPF converts source updates
            // into asynchronous DispatcherPriority.Background work.
            dispatcher?.BeginInvoke(() =>
            {
                switch (args.Action)
                {
                    case ProgressAction.ShowBusy:
                        ShowBusyOnUi(args);
                        break;
                    case ProgressAction.HideBusy:
                        HideBusyOnUi(args);
                        break;
                    case ProgressAction.ShowBusyMessage:
                        ShowBusyMessageOnUi(args);
                        break;
                }
            });
        });
    }

    private void ShowBusyOnUi(ProgressActionEventArgs args)
    {
        IsBusy = true;
    }

    private void HideBusyOnUi(ProgressActionEventArgs args)
    {
        IsBusy = false;
    }

    private void ShowBusyMessageOnUi(ProgressActionEventArgs args)
    {
        BusyMessage = args.Status ?? "Please wait...";
    }

    /// <summary>
    /// Event that gets raised when the object is dirty.
    /// </summary>
    public event EventHandler<bool> OnIsDirty;

    /// <summary>
    /// List of define custom groups.
    /// </summary>
    public virtual ObservableCollection<CustomGroupViewModel> CustomGroupList { get; set; }

    /// <summary>
    /// Gets or sets the dialog service for 'GroupSkuAddView'.
    /// </summary>	
    [ServiceProperty(Key = "GroupSkuAddView")]
    public virtual IDialogService DialogService_GroupSkuAddView
    {
        get { return GetService<IDialogService>(); }
    }

    /// <summary>
    /// Gets or sets the dialog service for 'schemeName'.
    /// </summary>	
    [ServiceProperty(Key = "schemeName")]
    public virtual IDialogService DialogServiceSchemeName
    {
        get { return GetService<IDialogService>(); }
    }

    /// <summary>
    /// Gets or sets the dialog service for 'StrategyGroupPicker'.
    /// </summary>	
    [ServiceProperty(Key = "StrategyGroupPicker")]
    public virtual IDialogService DialogService_StrategyGroupPicker
    {
        get { return GetService<IDialogService>(); }
    }

    /// <summary>
    /// Gets or sets the dialog service for 'DuplicateSkus'.
    /// </summary>	
    [ServiceProperty(Key = "DuplicateSkus")]
    public virtual IDialogService DialogService_DuplicateSkus
    {
        get { return GetService<IDialogService>(); }
    }

    /// <summary>
    /// Gets or sets the dialog service for 'PriceLevelSelectView'.
    /// </summary>	
    protected IDialogService DialogService_PriceLevelSelectView
    {
        get { return GetService<IDialogService>("PriceLevelSelectView"); }
    }

    /// <summary>
    /// Gets or sets the document owner for this view model.
    /// </summary>
    public IDocumentOwner DocumentOwner { get; set; }

    /// <summary>
    /// Gets the export path where edited files will be exported to.
    /// </summary>
    public virtual string ExportPath => SchemeDirectory(applicationSettingsService.GetDefaultExportPath());

    /// <summary>
    /// Gets the directory where input files will be saved to for importing.
    /// </summary>
    public virtual string ImportPath => SchemeDirectory(applicationSettingsService.GetDefaultImportPath());

    /// <summary>
    /// The setter ignores the assigned value. Assigning anything only raises change notification
    /// and OnIsDirty with the value computed from the groups, so "IsDirty = false" does not clear a
    /// group's dirty state.
    /// </summary>
    public virtual bool IsDirty
    {
        get
        {
            // While a strategy step is driving this window, the step confirms the save itself
            // with the user's decision. Reporting Dirty here would flip the step's scalar
            // dirty ViewModel into forcing a second, unconfirmed save through the registry.
            if (ExecutingStrategy)
            {
                return false;
            }

            if (CustomGroupList != null)
            {
                if (CustomGroupList
                            .Where(x => x.IsDirty)
                            .Count() > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        // OnIsDirty receives the recomputed getter value, not the value assigned, so listeners
        // always see the real group state.
        set
        {
            RaisePropertyChanged(nameof(IsDirty));
            OnIsDirty?.Invoke(this, IsDirty);
        }
    }

    public IMessageBoxService MessageBoxService
    {
        get => messageBoxService ??= GetService<IMessageBoxService>();
        set
        {
            messageBoxService = value;
            RaisePropertyChanged(nameof(MessageBoxService));
        }
    }

    public virtual bool RevertVisible
    {
        get
        {
            if (SelectedGroup == null)
            {
                return false;
            }

            return CanSaveGroup();
        }
    }

    /// <summary>
    /// Gets or sets the selected custom group.
    /// </summary>

    public virtual CustomGroupViewModel SelectedGroup
    {
        // When nothing has been selected, this lazily falls back to the first group. After that
        // the field keeps the instance even if the list is later replaced. AddSkuButtonClicked and
        // RemoveSkusButtonClicked read the field directly, so they rely on this getter, or the
        // setter, having run first.
        get { return selectedGroup ??= CustomGroupList?.FirstOrDefault(); }
        set
        {
            selectedGroup = value;
            // A group's future price panel is refreshed each time it becomes selected, so its
            // price level list reflects current settings.
            selectedGroup?.RefreshFuturePriceSettings();
            RaisePropertiesChanged(nameof(SelectedGroup), nameof(RevertVisible));
        }
    }

    /// <summary>
    /// Gets the active strategy name.
    /// </summary>
    public virtual string ActiveStrategyName => pricingStrategyService.ActiveStrategyName;

    public object Title => "Manage Custom Groups";

    /// <summary>
    /// Gets a value indicating whether rounding eligibility rules should be checked by store group rather than individual store.
    /// </summary>
    public virtual bool UseStoreGrouping => databaseService.UseStoreGrouping;

    /// <summary>
    /// Gets or sets the dialog service used for showing round scheme edit view.
    /// </summary>
    protected IDialogService DialogService_RoundingEdit
    {
        get { return GetService<IDialogService>("RoundingEdit"); }
    }

    /// <summary>
    /// OpenFileDialogService used for opening input files.
    /// </summary>
    protected IOpenFileDialogService OpenFileDialogService
    {
        get { return GetService<IOpenFileDialogService>(); }
    }

    /// <summary>
    /// OpenFileDialogService used for saving files.
    /// </summary>
    protected ISaveFileDialogService SaveFileDialogService
    {
        get { return GetService<ISaveFileDialogService>(); }
    }

    /// <summary>
    /// Gets a list of rounding scheme names from available roundings in config file.
    /// </summary>
    public virtual ObservableCollection<string> RoundingSchemeNames =>
        new(roundingSchemeService?.RoundingSchemeNames ?? []);


    public bool ExecutingStrategy { get; set; }

    #region Initialization

    /// <summary>
    /// Initializes the ManageCustomGroupsViewModel asynchronously. Loads custom group settings from requeste and loads group skus.
    /// </summary>
    /// <remarks>This method fetches the necessary custom group configuration and group Sku data to populate
    /// the view model. It should be called during the initialization phase of the application to ensure that all relevant
    /// data is available for display and interaction.</remarks>
    /// <returns>A task that represents the asynchronous initialization operation.</returns>
    public async Task InitializeManageCustomGroupsViewModelAsync(List<CustomGroupSettingsModel> groupSettings = null, bool executingStrategy = false)
    {
        try
        {
            IsBusy = true;

            // Cache main Sku tables for Alternate Sku lookup
            mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

            ExecutingStrategy = executingStrategy;

            if (groupSettings == null)
            {
                var allGroups = await GetCustomGroupSettingsAsync();

                CustomGroupList =
                    new ObservableCollection<CustomGroupViewModel>(
                        allGroups.Select(CreateViewModelFromSettings));
            }
            else
            {
                CustomGroupList =
                    new ObservableCollection<CustomGroupViewModel>(
                        groupSettings.Select(CreateViewModelFromSettings));
            }

            foreach (var g in CustomGroupList)
            {
                g.OnRoundingEditClick += GroupModel_OnRoundingEditClick;
                g.OnIsDirty += CustomGroup_OnIsDirty;
                g.OnGroupImportExportDelete += GroupModel_OnGroupImportExportDelete;
                g.OnLoadingError += CustomGroup_OnLoadingError;
            }

            // Renumbering happens before selection and flagging, so DescribeGroup and the error
            // messages show the corrected step numbers.
            NormalizeSequences();

            if (CustomGroupList?.Count > 0)
            {
                SelectedGroup = CustomGroupList.FirstOrDefault();
            }
            else
            {
                SelectedGroup = null;
            }

            // Flags are computed after the list is built and renumbered, and this also refreshes
            // the Resolve Unassigned count for the new list.
            FlagGroupsThatCannotPrice();


        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error initializing ManageCustomGroupsViewModel");
        }
        finally
        {
            IsBusy = false;
            // The finally block raises IsDirty even after a failed load, so bound commands and
            // listeners re-read the state of whatever list exists.
            IsDirty = false;
        }
    }

    /// <summary>
    /// Called after the view is loaded. Used to check for groups saved before the
    /// "group has no price level" guard existed and that therefore do nothing when the strategy runs.
    /// </summary>
    public void OnViewLoaded()
    {
        // Runs at most once per view model, and never while a strategy run drives the window,
        // since the prompts would block the run.
        if (viewLoadedHandled || ExecutingStrategy)
        {
            return;
        }

        viewLoadedHandled = true;

        // Queued until the application is idle so the window is fully up before dialogs appear
        dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            try
            {
                // A save is made only when at least one group was actually repaired. Declined and
                // cancelled prompts leave the database untouched.
                if (OfferToFixGroupsThatCannotPrice())
                {
                    SaveGroup();
                    SendStrategyToCloudInBackground();
                }
            }
            catch (Exception ex)
            {
                // SaveGroup has already reported anything it hit and cleared IsBusy, so this
                // catch only guards the offer-to-fix step itself
                logger.LogError(ex, "Offering to fix custom groups with no price level failed");
            }
        }));
    }

    /// <summary>
    /// Re-checks every active group and flags the ones whose saved rules carry no price level.
    /// Kept in sync with whether price level selection is even allowed.
    /// </summary>
    private void FlagGroupsThatCannotPrice()
    {
        if (CustomGroupList == null)
        {
            return;
        }

        foreach (var group in CustomGroupList)
        {
            // Inactive groups are never flagged. Only the explanation depends on the selected
            // future price level, while the test itself reads the rule text.
            if (group.Active && !MissingPriceLevelDetector.CarriesPriceLevel(group.GetInstructions()))
            {
                var explanation = MissingPriceLevelDetector.ExplainMissingLevel(group.FuturePricePanelViewModel?.SelectedFuturePriceLevel.ToString());

                group.ErrorMessage =
                    $"{WillNotPricePrefix} — {explanation}. It will be skipped when the strategy runs.";
                group.HasError = true;
            }
            else if (group.ErrorMessage?.StartsWith(WillNotPricePrefix, StringComparison.Ordinal) == true)
            {
                // Clears a flag that was set against the stale rule text before edits arrived
                group.ErrorMessage = string.Empty;
                group.HasError = false;
            }
        }

        RefreshUnassignedState();
    }

    #endregion

    #region Load customGroupSettings

    /// <summary>
    /// Retrieves custom group settings for the active pricing strategy.
    /// </summary>
    /// <returns>A list of <see cref="CustomGroupSettingsModel"/> records for the active strategy. Returns an empty list if none exist or loading fails.</returns>
    private async Task<List<CustomGroupSettingsModel>> GetCustomGroupSettingsAsync()
    {
        IsBusy = true;
        try
        {
            BusyMessage = "Loading Custom Groups...";
            // Task.Run starts the service call on the thread pool. Its result is awaited here, and
            // the continuation returns to the caller's context before CustomGroupList is assigned.
            return await Task.Run(() => customGroupsService.GetCustomGroupSettingsAsync(ActiveStrategyName));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading Custom Groups");
            // A load failure yields an empty list, so the window opens with no groups instead of
            // throwing.
            return [];
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    /// <summary>
    /// Creates a view model from saved group settings.
    /// </summary>
    private CustomGroupViewModel CreateViewModelFromSettings(CustomGroupSettingsModel settings)
    {
        var vm = customGroupViewModelFactory();
        vm.LoadModel(settings);
        return vm;
    }

    /// <summary>
    /// Adds skus to the group.
    /// </summary>
    public async Task AddSkuButtonClicked()
    {
        // The dialog returns a comma-separated string. Blank entries are dropped, and an empty
        // string means the user cancelled.
        var skus = GetNewGroupSkus();
        if (!string.IsNullOrEmpty(skus))
        {
            selectedGroup.Skus ??= new ObservableCollection<CustomGroupSkuViewModel>();
            var skuList = skus.Split(',')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();
            foreach (var sku in skuList)
            {
                try
                {
                    // Each SKU is resolved to its primary SKU before the duplicate check. An
                    // alternate SKU for an item already in the group is then skipped instead of
                    // added twice.
                    var resolvedSku = await ResolveAltSkuToPrimarySkuAsync(sku);
                    if (!selectedGroup.Skus.Any(x => x.Sku?.Equals(resolvedSku, StringComparison.OrdinalIgnoreCase) == true))
                    {
                        // AltSku resolution may have corrected the typed input. The earlier insert
                        // persisted `sku` as-is into CustomGroupSkus, so the group's existing rendering
                        // (and later Save via SaveGroupSkus) would still display / round-trip the input.
                        if (!resolvedSku.Equals(sku, StringComparison.OrdinalIgnoreCase))
                        {
                            var staleEntry = selectedGroup.Skus
                                .FirstOrDefault(x => x.Sku?.Equals(sku, StringComparison.OrdinalIgnoreCase) == true);
                            if (staleEntry != null)
                            {
                                await databaseService.ExecuteAsync(
                                    "DELETE FROM [CustomGroupSkus] WHERE GroupID = @GroupID AND SKU = @SKU",
                                    new { GroupID = selectedGroup.GroupID, SKU = sku });
                                selectedGroup.Skus.Remove(staleEntry);
                            }
                        }
                        selectedGroup.Skus.Add(
                            CustomGroupSkuViewModel.Create(resolvedSku, null, true));
                        // The insert is guarded in SQL, so a SKU already stored for the group is
                        // not written a second time even if the in-memory list missed it.
                        await AddCustomGroupSkuIfNotExistsAsync(selectedGroup.GroupID, resolvedSku, null);
                    }
                }
                catch (Exception)
                {
                    // showing an error on each add is too much as the same message can pop up 100's of times
                }
            }

            // Reloads from the database so the grid shows stored rows with their looked-up
            // descriptions. Entries that failed to insert disappear here.
            var sorted = GetGroupSkuDetail(selectedGroup.GroupID);
            selectedGroup.Skus = new ObservableCollection<CustomGroupSkuViewModel>(sorted);
            if (selectedGroup.BadRoundingScheme)
            {
                selectedGroup.BadRoundingScheme = false;
            }
        }
    }

    private Task AddCustomGroupSkuIfNotExistsAsync(int groupId, string sku, string description)
    {
        // The existence check compares with the database collation, so whether "abc" and "ABC"
        // count as the same SKU depends on the server.
        return databaseService.ExecuteAsync(
            @"INSERT INTO CustomGroupSkus (GroupID, SKU, Description)
              SELECT @GroupID, @Sku, @Description
              WHERE NOT EXISTS (SELECT 1 FROM CustomGroupSkus WHERE GroupID = @GroupID AND SKU = @Sku)",
            new { GroupID = groupId, Sku = sku, Description = description });
    }

    /// <summary>
    /// Tables are searched in mainTableNamesToSearch order, and the first table holding the value
    /// decides. A primary SKU match in a table wins over an alternate SKU match in that same table.
    /// Input that matches nothing comes back unchanged.
    /// </summary>
    private async Task<string> ResolveAltSkuToPrimarySkuAsync(string inputSku)
    {
        foreach (var tableName in mainTableNamesToSearch)
        {
            var foundBySku = await databaseService.QueryFirstOrDefaultAsync<string>(
                $"SELECT TOP 1 SKU FROM [{tableName}] WHERE SKU = @Sku",
                new { Sku = inputSku });

            if (!string.IsNullOrEmpty(foundBySku))
            {
                return inputSku;
            }

            var foundByAltSku = await databaseService.QueryFirstOrDefaultAsync<string>(
                $"SELECT TOP 1 SKU FROM [{tableName}] WHERE AltSku = @Sku",
                new { Sku = inputSku });

            if (!string.IsNullOrEmpty(foundByAltSku))
            {
                return foundByAltSku;
            }
        }

        return inputSku;
    }

    public bool CanAddSkuButtonClicked()
    {
        return selectedGroup != null;
    }

    public bool CanClose()
    {
        return true;
    }

    public bool CanCopyGroup()
    {
        return SelectedGroup != null;
    }

    public bool CanDeleteCurrentGroup()
    {
        return SelectedGroup != null;
    }

    /// <summary>
    /// IndexOf returns -1 for a selection no longer in the list, which passes this down check but
    /// fails the up check.
    /// </summary>
    public bool CanMoveCurrentGroupDown()
    {
        return SelectedGroup != null && CustomGroupList.IndexOf(SelectedGroup) < CustomGroupList.Count - 1;
    }

    public bool CanMoveCurrentGroupUp()
    {
        return SelectedGroup != null && CustomGroupList.IndexOf(SelectedGroup) > 0;
    }

    public bool CanRemoveSkusButtonClicked()
    {
        return SelectedGroup != null;
    }

    public bool CanSaveGroup()
    {
        // Always allow saving if at least one custom group is dirty
        if (CustomGroupList != null)
        {
            if (CustomGroupList
                        .Where(x => x.IsDirty)
                        .Count() > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    public virtual bool CanViewCurrentGroup()
    {
        return SelectedGroup != null;
    }

    /// <summary>
    /// Closes the currently active document in the MDI container.
    /// </summary>
    public void Close()
    {
        if (IsDirty)
        {
            var dialogResult = SaveChanges();

            if (dialogResult == MessageResult.Cancel)
            {
                return;
            }

            // Save and close
            if (dialogResult == MessageResult.Yes)
            {
                SaveGroup();

                // A save that was backed out of leaves the document open with its edits.
                if (IsDirty)
                {
                    return;
                }
            }
        }

        DocumentOwner.Close(this, true);
    }

    public void CopyGroup()
    {
        var group = SelectedGroup;

        if (group == null)
        {
            return;
        }

        string groupName = GetGroupName("Copy Custom Group", "New Group Name", "Copy Group", string.Empty);

        if (!string.IsNullOrEmpty(groupName))
        {
            // The new step number assumes the existing steps run 1..n without gaps, which
            // NormalizeSequences and ResequenceGroups maintain. For example, 4 groups give step 5.
            var newSequence = CustomGroupList.Count + 1;
            var customGroup = new CustomGroup()
            {
                StrategyName = ActiveStrategyName,
                Active = true,
                GroupName = groupName,
                RuleText = group.GroupInstructions,
                StepNumber = newSequence,
                StoreNumber = "ALL"
            };

            // The copy is written to the database right away. Cancelling the window afterwards
            // does not undo it, and the insert fills in customGroup.GroupID for the SKU rows
            // below.
            databaseService.Insert(customGroup);

            // Only the SKU codes are copied. Descriptions are looked up again by GetGroupSkuDetail
            // below.
            foreach (var sku in group.Skus)
            {
                var customGroupSku = new CustomGroupSku()
                {
                    Sku = sku.Sku,
                    GroupID = customGroup.GroupID
                };

                databaseService.Insert(customGroupSku);
            }

            // Get Sku descriptions to display along with the Sku
            var sorted = GetGroupSkuDetail(customGroup.GroupID);
            // The return value is not used. The call runs only for whatever it does inside the
            // service before the new group view model is built.
            priceLevelListService.GetFuturePriceSetToLevelList();

            var newGroupModel = DI.Get<CustomGroupViewModel>();

            newGroupModel.Initialize(customGroup.GroupID, customGroup.GroupName, customGroup.Description,
                                     newSequence, customGroup.RuleText, sorted);
            newGroupModel.OnIsDirty += CustomGroup_OnIsDirty;
            newGroupModel.OnRoundingEditClick += GroupModel_OnRoundingEditClick;
            newGroupModel.OnGroupImportExportDelete += GroupModel_OnGroupImportExportDelete;
            newGroupModel.OnLoadingError += CustomGroup_OnLoadingError;
            CustomGroupList.Add(newGroupModel);

            //set rule list to full list
            RaisePropertyChanged(nameof(CustomGroupList));

            SelectedGroup = CustomGroupList.LastOrDefault();
        }
    }

    public void CreateNewGroup()
    {
        var groupName = GetGroupName("Create Custom Group", "New Group Name", "Create Group", string.Empty);

        if (!string.IsNullOrEmpty(groupName))
        {
            var newSequence = CustomGroupList.Count + 1;

            var customGroup = new CustomGroup()
            {
                StrategyName = ActiveStrategyName,
                Active = true,
                GroupName = groupName,
                RuleText = "ALL|ACTIVE~TRUE",
                StepNumber = newSequence,
                StoreNumber = "ALL"
            };

            // The default rounding scheme is added only if it still exists, so the rule never
            // names a scheme that is not defined.
            if (!string.IsNullOrEmpty(roundingSchemeService.DefaultRoundingSchemeName) &&
                    RoundingSchemeNames.Contains(roundingSchemeService.DefaultRoundingSchemeName))
            {
                customGroup.RuleText = $"ALL|ACTIVE~TRUE|ACTIONROUNDING~{roundingSchemeService.DefaultRoundingSchemeName}";
            }

            databaseService.Insert(customGroup);

            // Get Sku descriptions to display along with the Sku
            var sorted = GetGroupSkuDetail(customGroup.GroupID);
            priceLevelListService.GetFuturePriceSetToLevelList();

            var newGroupModel = DI.Get<CustomGroupViewModel>();

            newGroupModel.Initialize(customGroup.GroupID, customGroup.GroupName, customGroup.Description,
                                     newSequence, customGroup.RuleText, sorted);
            newGroupModel.OnIsDirty += CustomGroup_OnIsDirty;
            newGroupModel.OnRoundingEditClick += GroupModel_OnRoundingEditClick;
            newGroupModel.OnGroupImportExportDelete += GroupModel_OnGroupImportExportDelete;
            newGroupModel.OnLoadingError += CustomGroup_OnLoadingError;
            CustomGroupList.Add(newGroupModel);

            SelectedGroup = CustomGroupList.LastOrDefault();
        }
    }

    public async Task CopyGroupFromStrategy()
    {
        var pickerViewModel = DI.Get<StrategyGroupPickerViewModel>();
        await pickerViewModel.InitializeAsync(ActiveStrategyName, CustomGroupList.Select(g => g.GroupName));

        var copyGroupCommand = new UICommand
        {
            Caption = "Copy Group",
            IsCancel = false,
            IsDefault = true,
            Command = new DelegateCommand<CancelEventArgs>(
                x => { }, x => pickerViewModel.CanCopy())
        };

        var cancelCommand = new UICommand
        {
            Id = MessageBoxResult.Cancel,
            Caption = "Cancel",
            IsCancel = true,
            IsDefault = false
        };

        // Cancelling, or confirming with no group picked, returns without touching the database.
        if (DialogService_StrategyGroupPicker.ShowDialog(
                new List<UICommand> { copyGroupCommand, cancelCommand },
                "Copy Group from Another Strategy",
                pickerViewModel) != copyGroupCommand || pickerViewModel.SelectedGroup == null)
        {
            return;
        }

        // Copy the group and its SKUs into this strategy (name can be edited first; re-copying the
        // same group may be a second copy, hence the possibility of a duplicate group name)
        var newGroupId = await customGroupsService.CopyGroupToStrategyAsync(
            pickerViewModel.SelectedGroup.GroupId, ActiveStrategyName, pickerViewModel.NewGroupName.Trim(), CustomGroupList.Count + 1);

        // Load the copied group from the database with its SKUs
        var newCustomGroup = databaseService.Query<CustomGroup>("SELECT * FROM [CustomGroups] WHERE [GroupID] = @GroupID",
            new { GroupID = newGroupId })?.FirstOrDefault();

        if (newCustomGroup == null)
        {
            logger.LogError("Copied custom group {GroupID} was not found after insert", newGroupId);
            return;
        }

        var groupSkus = GetGroupSkuDetail(newCustomGroup.GroupID);
        var newGroupModel = DI.Get<CustomGroupViewModel>();

        newGroupModel.Initialize(newCustomGroup.GroupID, newCustomGroup.GroupName, newCustomGroup.Description,
                                 newCustomGroup.StepNumber, newCustomGroup.RuleText, groupSkus);
        newGroupModel.OnIsDirty += CustomGroup_OnIsDirty;
        newGroupModel.OnRoundingEditClick += GroupModel_OnRoundingEditClick;
        newGroupModel.OnGroupImportExportDelete += GroupModel_OnGroupImportExportDelete;
        newGroupModel.OnLoadingError += CustomGroup_OnLoadingError;
        CustomGroupList.Add(newGroupModel);

        RaisePropertyChanged(nameof(CustomGroupList));
        SelectedGroup = CustomGroupList.LastOrDefault();
    }

    /// <summary>
    /// Copying a group into this strategy makes sense only when there is another strategy to copy it from.
    /// </summary>
    public bool CanCopyGroupFromStrategy()
    {
        return pricingStrategyService.AvailableStrategies.Count > 1;
    }

    public async Task FindDuplicates()
    {
        // Duplicates are found from what is saved, so unsaved edits would make the report lie
        if (IsDirty)
        {
            var saveFirst = MessageBoxService?.ShowMessage(
                "Your unsaved changes must be saved before scanning for duplicates. Save now?",
                "Find Duplicate SKUs", MessageButton.YesNo, MessageIcon.Question) ?? MessageResult.No;

            if (saveFirst != MessageResult.Yes)
            {
                return;
            }

            SaveGroup();

            // SaveGroup warns and stops when a group would price below cost; the save was refused
            if (IsDirty)
            {
                return;
            }
        }

        var rows = await customGroupsService.GetGroupSkuRowsAsync(ActiveStrategyName);
        var duplicates = DuplicateSkuFinder.FindDuplicates(rows);

        if (duplicates.Count == 0)
        {
            MessageBoxService?.ShowMessage(
                "No duplicate SKUs found across the custom groups in this strategy.",
                "Find Duplicate SKUs", MessageButton.OK, MessageIcon.Information);
            return;
        }

        var vm = DI.Get<DuplicateSkusViewModel>();
        vm.Initialize(duplicates);

        var closeCommand = new UICommand
        {
            Id = MessageBoxResult.Cancel,
            Caption = "Close",
            IsCancel = true,
            IsDefault = true
        };

        DialogService_DuplicateSkus.ShowDialog([closeCommand], "Find Duplicate SKUs", vm);

        // Removing a Sku from a group is saved to the database immediately (the Remove X), so
        // the loaded groups are stale the moment the user chose to fix something. Reload.
        if (vm.RemovedAny)
        {
            await InitializeManageCustomGroupsViewModelAsync();
        }
    }

    public bool CanFindDuplicates()
    {
        return CustomGroupList?.Count > 1;
    }

    public void DeleteCurrentGroup()
    {
        DeleteGroup(SelectedGroup);
    }

    public void DeleteGroup(CustomGroupViewModel group)
    {
        if (group == null)
        {
            return;
        }

        var skuCount = group.SkuCount;

        // The SKU count in the prompt is the group's current count, which can include unsaved
        // additions or removals.
        var result = MessageBoxService.ShowMessage(
            $"Delete Custom Group \"{group.GroupName}\"?\n\nAll {skuCount:N0} SKU(s) will be removed from this group.",
            "Delete Custom Group",
            MessageButton.YesNo,
            MessageIcon.Question);

        if (result != MessageResult.Yes)
        {
            return;
        }

        // Persist the deletion, then remove the group / its skus from the editable collection.
        DeleteGroupCore(group);
        // The remaining groups get steps 1..n again. The new numbers are held in memory and reach
        // the database on the next save.
        ResequenceGroups();
        SelectedGroup = CustomGroupList.FirstOrDefault();
        RaisePropertiesChanged(nameof(CustomGroupList), nameof(SelectedGroup));
        RefreshUnassignedState();
    }

    /// <summary>
    /// Deletes a group and its SKUs. Does not resequence or change the selection — callers do that once.
    /// </summary>
    private void DeleteGroupCore(CustomGroupViewModel group)
    {
        // Only groups with a positive id have rows. SKU rows are deleted before the group row, so
        // no SKU rows are left pointing at a group that no longer exists.
        if (group.GroupID > 0)
        {
            // A group the user added and never saved only ever existed in this grid.
            databaseService.Execute("DELETE FROM [CustomGroupSkus] WHERE GroupID = @GroupID", new { GroupID = group.GroupID });
            databaseService.Execute("DELETE FROM [CustomGroups] WHERE GroupID = @GroupID", new { GroupID = group.GroupID });
        }

        CustomGroupList.Remove(group);
    }

    /// <summary>Trips the Resolve Unassigned menu's visibility poller.</summary>
    public virtual bool HasUnassigned { get; set; }

    private List<CustomGroupViewModel> GetUnassignedGroups()
    {
        // "Unassigned" means active and returning a description from DescribeUnrunnableRule. This
        // can differ from the CarriesPriceLevel test used for the "will not price" flag.
        return (CustomGroupList ?? [])
            .Where(x => x.Active && MissingPriceLevelDetector.DescribeUnrunnableRule(x.GetInstructions()) != null)
            .ToList();
    }

    /// <summary>
    /// Updates <see cref="HasUnassigned"/> and the Resolve Unassigned header with the live count.
    /// Called after any group mutation (load, save, delete, edit) so the menu stays in sync.
    /// </summary>
    private void RefreshUnassignedState()
    {
        var count = GetUnassignedGroups().Count;
        HasUnassigned = count > 0;
        // The count is formatted with N0, so 1234 groups show as "Resolve Unassigned (1,234)".
        ResolveUnassignedHeader = $"Resolve Unassigned ({count:N0})";
    }

    public void ResolveUnassignedDeleteAll()
    {
        var unassigned = GetUnassignedGroups();

        if (unassigned.Count == 0)
        {
            RefreshUnassignedState();
            return;
        }

        // The total adds up each group's count, so a SKU that belongs to two groups is counted
        // twice.
        var skuCount = unassigned.Sum(x => x.SkuCount);
        var result = MessageBoxService.ShowMessage(
            $"Delete {unassigned.Count:N0} unassigned Custom Group(s)?\n\n" +
            "These groups have no price level, so they never price anything.\n" +
            $"All {skuCount:N0} SKU(s) they contain will be removed from this strategy.",
            "Resolve Unassigned — Delete All",
            MessageButton.YesNo,
            MessageIcon.Question);

        if (result != MessageResult.Yes)
        {
            return;
        }

        // All deletes run before a single resequence and selection change, which is why
        // DeleteGroupCore leaves those steps to its callers.
        foreach (var group in unassigned)
        {
            DeleteGroupCore(group);
        }

        ResequenceGroups();
        SelectedGroup = CustomGroupList.FirstOrDefault();
        RaisePropertiesChanged(nameof(CustomGroupList), nameof(SelectedGroup));
        RefreshUnassignedState();
    }

    public void ResolveUnassignedInactivateAll()
    {
        var unassigned = GetUnassignedGroups();

        if (unassigned.Count == 0)
        {
            RefreshUnassignedState();
            return;
        }

        var result = MessageBoxService.ShowMessage(
            $"Inactivate {unassigned.Count:N0} unassigned Custom Group(s)?\n\n" +
            "These groups have no price level, so they never price anything. " +
            "Inactivating them keeps them in the list but removes them from the strategy pre-flight warning.",
            "Resolve Unassigned — Inactivate All",
            MessageButton.YesNo,
            MessageIcon.Question);

        if (result != MessageResult.Yes)
        {
            return;
        }

        // Deactivating marks the groups dirty, and SaveGroup writes only dirty groups. Its
        // confirmations can still cancel, which leaves them inactive in memory but unsaved.
        foreach (var group in unassigned)
        {
            group.Active = false;
        }

        SaveGroup();
        RefreshUnassignedState();
    }

    /// <summary>
    /// Lets the user pick one price level and assigns it to every unassigned group via each group's
    /// <see cref="FuturePricePanelViewModel.FuturePriceSetToSelectedIndex"/>, which the rule-set
    /// builder reads at save time.
    /// </summary>
    public void ResolveUnassignedAssignLevel()
    {
        var unassigned = GetUnassignedGroups();

        if (unassigned.Count == 0)
        {
            RefreshUnassignedState();
            return;
        }

        // Only levels the bulk-assign policy allows are offered. With none, the command does
        // nothing and shows no message.
        var assignableLevels = priceLevelListService.GetFuturePriceSetToLevelList()
            .Where(x => AlveTro.Common.Helper.BulkAssignableLevelPolicy.IsBulkAssignable(x.PriceLevelEnum))
            .ToList();

        if (assignableLevels.Count == 0)
        {
            return;
        }

        var priceLevelSelectViewModel = PriceLevelSelectViewModel.Create(assignableLevels);
        priceLevelSelectViewModel.SetParentViewModel(this);

        var assignCommand = new UICommand
        {
            Caption = "Assign",
            IsCancel = false,
            IsDefault = true,
            Command = new DelegateCommand<CancelEventArgs>(
                x => { }, x => priceLevelSelectViewModel.PriceLevelSelectedIndex >= 0)
        };

        var cancelCommand = new UICommand
        {
            Id = MessageBoxResult.Cancel,
            Caption = "Cancel",
            IsCancel = true,
            IsDefault = false
        };

        if (DialogService_PriceLevelSelectView.ShowDialog(
                new List<UICommand> { assignCommand, cancelCommand },
                $"Assign Price Level to {unassigned.Count:N0} Unassigned Group(s)",
                priceLevelSelectViewModel) != assignCommand || priceLevelSelectViewModel.PriceLevelSelected == null)
        {
            return;
        }

        var chosenLevel = priceLevelSelectViewModel.PriceLevelSelected.PriceLevelEnum;

        foreach (var group in unassigned)
        {
            var futurePanel = group.FuturePricePanelViewModel;
            // Match by level, not ordinal — the enum order need not correspond to list order,
            // and PriceLevelSelected is the same FuturePriceSetToLevel instance from the source list.
            var match = futurePanel.PriceLevelList
                .FirstOrDefault(x => x.PriceLevelEnum == chosenLevel);

            if (match != null)
            {
                futurePanel.FuturePriceSetToSelectedIndex = futurePanel.PriceLevelList.IndexOf(match);
            }
        }

        SaveGroup();
        RefreshUnassignedState();
    }

    public void Dispose()
    {
        progressService.OnProgressEvent -= OnProgressServiceEventHandler;
        pricingStrategyService.ActiveStrategyChanged -= OnActiveStrategyChanged;

        // Detach every group view-model's event handlers. These subscriptions otherwise keep
        // the manage window and all its group rules reachable through services that outlive it.
        CustomGroupList?.ToList().ForEach(x =>
        {
            x.OnRoundingEditClick -= GroupModel_OnRoundingEditClick;
            x.OnIsDirty -= CustomGroup_OnIsDirty;
            x.OnGroupImportExportDelete -= GroupModel_OnGroupImportExportDelete;
            x.OnLoadingError -= CustomGroup_OnLoadingError;
            x.Dispose();
        });
    }

    public void MoveCurrentGroupDown()
    {
        try
        {
            if (SelectedGroup == null)
            {
                return;
            }

            int index = CustomGroupList.IndexOf(SelectedGroup);
            // Relies on CanMoveCurrentGroupDown. At the last index, Move throws, and the catch
            // only logs it.
            CustomGroupList.Move(index, index + 1);
            ResequenceGroups();
            IsDirty = true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error moving custom group down");
        }
    }

    public void MoveCurrentGroupUp()
    {
        try
        {
            if (SelectedGroup == null)
            {
                return;
            }

            int index = CustomGroupList.IndexOf(SelectedGroup);
            CustomGroupList.Move(index, index - 1);
            ResequenceGroups();
            IsDirty = true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error moving custom group up");
        }
    }

    #region Sorting / Resequencing

    /// <summary>
    /// Sorts the custom groups alphabetically by group name.
    /// </summary>
    public bool CanSortGroupsByName()
    {
        return CustomGroupList?.Count > 1;
    }

    public void SortGroupsByName()
    {
        try
        {
            if (CustomGroupList == null || CustomGroupList.Count < 2)
            {
                return;
            }
            // OrderBy is a stable sort, so groups with equal names (ignoring case) keep their
            // current relative order.
            var sorted = CustomGroupList.OrderBy(x => x.GroupName, StringComparer.OrdinalIgnoreCase).ToList();
            // Moving each item into place in turn (a selection sort) changes the collection in
            // place, so bindings and the current selection survive, where replacing the collection
            // would reset them.
            for (int i = 0; i < sorted.Count; i++)
            {
                int currentIndex = CustomGroupList.IndexOf(sorted[i]);
                if (currentIndex != i)
                {
                    CustomGroupList.Move(currentIndex, i);
                }
            }
            ResequenceGroups();
            IsDirty = true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sorting custom groups by name");
        }
    }
    #endregion

    /// <summary>
    /// Updates Sequence numbers based on current order.
    /// </summary>
    private void ResequenceGroups()
    {
        for (int i = 0; i < CustomGroupList.Count; i++)
        {
            CustomGroupList[i].Sequence = i + 1;
        }
    }

    /// <summary>
    /// Groups can be loaded with duplicate or out-of-order sequences. The manage window is the
    /// one place a user looks at step order and edits it, so count its list as loaded: renumber
    /// once, without dirtying a group, since nothing was changed.
    /// </summary>
    private void NormalizeSequences()
    {
        if (CustomGroupList == null || CustomGroupList.Count == 0)
        {
            return;
        }

        // Contiguous means the group at index i has Sequence i + 1. Duplicates or gaps, such as 1,
        // 1, 3, fail this test.
        var alreadyContiguous = !CustomGroupList
            .Where((group, index) => group.Sequence != index + 1)
            .Any();

        if (alreadyContiguous)
        {
            return;
        }

        ResequenceGroups();

        // Baseline the new numbers, or the strategy edit window would flag this window dirty
        // the next time it refreshes this window's list
        foreach (var group in CustomGroupList)
        {
            // Without a new baseline, the renumbered groups would report dirty although the user
            // changed nothing.
            group.SetOriginalValues();
        }
    }

    public void OnClose(CancelEventArgs e)
    {
        if (IsDirty)
        {
            var dialogResult = SaveChanges();

            // Setting e.Cancel keeps the window open. The fix prompt below is skipped on this
            // path.
            if (dialogResult == MessageResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            // Persist the changes. The window has a Save button available; without this, choosing
            // "Save Changes" on close silently discards what was just edited.
            if (dialogResult == MessageResult.Yes)
            {
                SaveGroup();

                // A save that was backed out of keeps the window open with the edits intact.
                if (IsDirty)
                {
                    e.Cancel = true;
                    return;
                }

                SendStrategyToCloudInBackground();
            }

            // Edits the user chose to discard must not be written by a repair save below.
            if (dialogResult == MessageResult.No)
            {
                return;
            }
        }

        // Runs when no unsaved edits remain, so a repair the user accepts is saved on its own.
        if (OfferToFixGroupsThatCannotPrice())
        {
            SaveGroup();
            SendStrategyToCloudInBackground();
        }
    }

    /// <summary>
    /// Offers to fix groups whose saved rules carry no price level. Such a group can already exist
    /// when it was saved before that guard, and then does nothing when the strategy runs.
    /// </summary>
    private bool OfferToFixGroupsThatCannotPrice()
    {
        if (CustomGroupList == null || suppressPriceLevelFixPrompts || MessageBoxService == null)
        {
            return false;
        }

        var changed = false;

        // Iterates a snapshot of the list. Only groups whose names parse to a margin percent are
        // offered a fix, and the others are skipped without a prompt.
        foreach (var group in CustomGroupList.ToList().Where(x => x.Active))
        {
            if (MissingPriceLevelDetector.CarriesPriceLevel(group.GetInstructions()))
            {
                continue;
            }

            // Groups the user already said "No" to are left alone for the rest of this dialog,
            // rather than asking yes or no on every close
            if (declinedPriceLevelFixes.Contains(group.GroupID))
            {
                continue;
            }

            if (!AlveTro.Common.Helper.MarginNameParser.TryParseMarginPercent(group.GroupName, out var percent))
            {
                continue;
            }

            var explanation = MissingPriceLevelDetector.ExplainMissingLevel(group.FuturePricePanelViewModel?.SelectedFuturePriceLevel.ToString());

            var answer = MessageBoxService.ShowMessage(
                $"Custom Group '{group.GroupName}' will not price anything — {explanation}.\n\n" +
                $"Its name suggests {percent:0.##}% margin on Store Cost.\n\n" +
                $"Set it now?\n\n" +
                $"Yes — set {percent:0.##}% and continue\n" +
                $"No — leave this group, ask about the next one\n" +
                $"Cancel — stop asking",
                "Fix Custom Group Before Closing",
                MessageButton.YesNoCancel,
                MessageIcon.Question);

            if (answer == MessageResult.Cancel)
            {
                // Stop asking about any other group for the rest of this dialog
                suppressPriceLevelFixPrompts = true;
                break;
            }

            if (answer == MessageResult.No)
            {
                declinedPriceLevelFixes.Add(group.GroupID);
                continue;
            }

            // The group is changed only in memory. The caller must call SaveGroup when this method
            // returns true.
            group.FuturePricePanelViewModel?.SetMarginPercent(percent);

            logger.LogInformation(
                "Custom Group '{Group}': margin {Percent}% recovered from the group name at the user's request",
                group.GroupName, percent);

            changed = true;
        }

        // Flags repaint with the corrected rule text
        if (changed)
        {
            FlagGroupsThatCannotPrice();
        }

        return changed;
    }

    /// <summary>
    /// Sends the strategy backup to the cloud in the background; a failure is only logged.
    /// </summary>
    private void SendStrategyToCloudInBackground()
    {
        // Fire-and-forget: the window closes or carries on without waiting. Failures show only in
        // the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await backupService.SendStrategyToCloudAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send custom group strategy backup to the cloud");
            }
        });
    }

    public void OnDestroy()
    {
    }

    public async Task RemoveSkusButtonClicked()
    {
        await Task.Delay(0);

        // Only the Skus the lookup could not find
        var notInDatabase = selectedGroup.Skus
            .Where(x => (x.Description ?? string.Empty).Equals("Not in Database", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The prompt is shown even when no SKUs match, and then it offers to delete 0.
        var result = MessageBoxService.ShowMessage(
            $"Are you sure you want to DELETE {notInDatabase.Count} Skus in Group {selectedGroup.GroupName} that are 'Not in Database'?",
            "Delete 'Not in Database' Skus", MessageButton.YesNo, MessageIcon.Question);
        if (result == MessageResult.Yes)
        {
            // Removes each Sku from the editable group collection and persists the removal
            foreach (var sku in notInDatabase)
            {
                selectedGroup.DeleteGroupSku(sku.Sku);
            }
        }
    }

    public void Revert()
    {
        if (selectedGroup != null)
        {
            // Reload Skus to discard any unsaved Sku changes
            var sorted = GetGroupSkuDetail(selectedGroup.GroupID);
            selectedGroup.Skus = new ObservableCollection<CustomGroupSkuViewModel>(sorted);
            if (selectedGroup.BadRoundingScheme)
            {
                selectedGroup.BadRoundingScheme = false;
            }

            // Restore the edited fields back to the values captured at load / last save.
            selectedGroup.ResetOriginalValues();

            RaisePropertiesChanged("SkuCount");
        }
    }

    /// <summary>
    /// Opens RoundingEditView as a dialog.
    /// </summary>
    public void RoundingEdit()
    {
        try
        {
            using (var roundingEditViewModel = DI.Get<RoundingEditViewModel>())
            {
                roundingEditViewModel.SetParentViewModel(this);
                var saveCommand = new UICommand
                {
                    Caption = "Save",
                    IsCancel = false,
                    IsDefault = true,
                    Command = new DelegateCommand<CancelEventArgs>(
                        x => { }, x => roundingEditViewModel.CanSave())
                };

                var cancelCommand = new UICommand
                {
                    Id = MessageBoxResult.Cancel,
                    Caption = "Cancel",
                    IsCancel = true,
                    IsDefault = false
                };

                // The dialog is shown with no command buttons, so the Save command built above is
                // never offered and this comparison cannot match.
                var result = DialogService_RoundingEdit.ShowDialog([], "Rounding Schemes", roundingEditViewModel);
                if (result != null && result == saveCommand)
                {
                    return;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    #region Save Group(s)

    /// <summary>
    /// Names a custom group the way the user would see it — by its position and name, not its
    /// database id, which means nothing on a page.
    /// </summary>
    private static string DescribeGroup(CustomGroupViewModel group)
    {
        return $"step {group.Sequence} - {group.GroupName}";
    }

    /// <summary>
    /// Warns before a group that has no price level is saved by the itemised save button.
    /// Such a group is silently skipped when the strategy is run — so every SKU it covers
    /// falls through to whichever group comes later in the sequence, or to no rule at all,
    /// which is precisely how items end up priced below their rule.
    /// </summary>
    /// <param name="changedGroups">The groups that are about to be saved.</param>
    /// <returns>false when the user backs out of the save.</returns>
    private bool ConfirmSaveOfGroupsWithNoPriceLevel(List<CustomGroupViewModel> changedGroups)
    {
        // Only active groups are checked. An inactive group with no price level is saved without a
        // warning.
        var offending = changedGroups
            .Where(x => x.Active && !MissingPriceLevelDetector.CarriesPriceLevel(x.GetInstructions()))
            .ToList();

        if (offending.Count == 0 || MessageBoxService == null)
        {
            return true;
        }

        // A group whose name carries a margin can be repaired without re-entering it.
        var repairable = new List<(CustomGroupViewModel group, decimal percent)>();
        foreach (var group in offending)
        {
            if (AlveTro.Common.Helper.MarginNameParser.TryParseMarginPercent(group.GroupName, out var percent))
            {
                repairable.Add((group, percent));
            }
        }

        var names = new System.Text.StringBuilder();
        // Example text for one group: "step 3 - Produce 30% — <explanation>".
        names.AppendLine(offending.Count == 1
            ? "This group has nothing to price from:\n"
            : "These groups have nothing to price from:\n");

        foreach (var group in offending)
        {
            var explanation = MissingPriceLevelDetector.ExplainMissingLevel(
                group.FuturePricePanelViewModel?.SelectedFuturePriceLevel.ToString());

            names.AppendLine($"   • {DescribeGroup(group)} — {explanation}");
        }

        names.AppendLine();
        names.AppendLine(offending.Count == 1
            ? "It will be skipped when the strategy runs, so nothing will be priced."
            : "They will be skipped when the strategy runs, so nothing will be priced.");
        names.AppendLine();

        // With no name to recover a margin from, the choice is only save or cancel. "No" here
        // means do not save, which differs from the three-way prompt below.
        if (repairable.Count == 0)
        {
            return MessageBoxService.ShowMessage(
                names.Append("Save anyway?").ToString(),
                "Custom Group Has No Price Level",
                MessageButton.YesNo,
                MessageIcon.Warning) == MessageResult.Yes;
        }

        names.AppendLine(repairable.Count == 1
            ? "The name suggests a margin, which can be filled in on Store Cost:\n"
            : "Their names suggest margins, which can be filled in on Store Cost:\n");

        foreach (var entry in repairable)
        {
            names.AppendLine($"   • {DescribeGroup(entry.group)}  →  {entry.percent:0.##}% margin on Store Cost");
        }

        names.AppendLine();
        names.AppendLine("Check the cost basis afterward if any of these should price on a different cost.");
        names.AppendLine();
        names.AppendLine("Yes — set these margins, then save");
        names.AppendLine("No — save as-is");
        names.AppendLine("Cancel — go back without saving");

        var answer = MessageBoxService.ShowMessage(
            names.ToString(),
            "Custom Group Has No Price Level",
            MessageButton.YesNoCancel,
            MessageIcon.Warning);

        if (answer == MessageResult.Cancel)
        {
            return false;
        }

        // Answering "No" saves the groups unchanged. Only "Cancel" stops the save.
        if (answer == MessageResult.Yes)
        {
            foreach (var entry in repairable)
            {
                entry.group.FuturePricePanelViewModel?.SetMarginPercent(entry.percent);

                logger.LogInformation(
                    "Custom Group '{Group}': margin {Percent}% recovered from the group name and applied at the user's request",
                    entry.group.GroupName, entry.percent);
            }
        }

        return true;
    }

    /// <summary>
    /// Confirms a save in which a group's rule carries a negative margin against its Store Cost.
    /// </summary>
    /// <param name="changedGroups">The groups that are about to be saved.</param>
    /// <returns>false when the user backs out of the save.</returns>
    private bool ConfirmSaveOfBelowCostGroups(List<CustomGroupViewModel> changedGroups)
    {
        var offending = changedGroups
            .Where(x => x.Active)
            .Select(x => (
                GroupName: DescribeGroup(x),
                Margin: BelowCostPriceDetector.DescribeBelowCostRule(x.GetInstructions())))
            .Where(x => x.Margin != null)
            .Select(x => $"{x.GroupName} — {x.Margin}")
            .ToList();

        if (offending.Count == 0 || MessageBoxService == null)
        {
            return true;
        }

        var message = new System.Text.StringBuilder();

        message.AppendLine(offending.Count == 1
            ? "This group prices below cost:\n"
            : $"These {offending.Count} groups price below cost:\n");

        // At most 15 groups are listed. With 20, the message ends with "...and 5 more."
        foreach (var name in offending.Take(15))
        {
            message.AppendLine($"   • {name}");
        }

        if (offending.Count > 15)
        {
            message.AppendLine($"   ...and {offending.Count - 15} more.");
        }

        message.AppendLine();
        message.AppendLine(offending.Count == 1
            ? "Every item it covers will be priced at a negative margin when the strategy runs."
            : "Every item they cover will be priced at a negative margin when the strategy runs.");
        message.AppendLine();
        message.AppendLine("Save anyway?");

        return MessageBoxService.ShowMessage(
            message.ToString(),
            "Custom Group Prices Below Cost",
            MessageButton.YesNo,
            MessageIcon.Warning) == MessageResult.Yes;
    }

    /// <summary>
    /// Saves only the dirty groups. Both confirmations run before IsBusy is set, so backing out
    /// leaves nothing half-written. An exception is logged and rethrown, and because IsDirty stays
    /// true, callers such as FindDuplicates can tell the save did not happen.
    /// </summary>
    public void SaveGroup()
    {
        if (CustomGroupList == null)
        {
            return;
        }

        var changedGroups = CustomGroupList.Where(x => x.IsDirty).ToList();

        // Setting IsBusy to false on each early exit keeps the window from staying busy when
        // SaveGroup is reached from a path that had already set it.
        if (changedGroups.Count == 0)
        {
            IsBusy = false;

            // The button was reachable, so say plainly that nothing was saved.
            MessageBoxService?.ShowMessage(
                "No changes to save.\n\nIf you just entered a value, click out of the box you typed in and try again.",
                "Nothing to Save", MessageButton.OK, MessageIcon.Information);
            return;
        }

        // The no-price-level check runs first because its "Yes" answer can change a group's rules
        // (SetMarginPercent). The below-cost check then sees the repaired rule text.
        if (!ConfirmSaveOfGroupsWithNoPriceLevel(changedGroups))
        {
            IsBusy = false;
            return;
        }

        if (!ConfirmSaveOfBelowCostGroups(changedGroups))
        {
            IsBusy = false;
            return;
        }

        IsBusy = true;
        BusyMessage = $"Saving {changedGroups.Count:N0} custom group{(changedGroups.Count == 1 ? string.Empty : "s")}...";
        PumpUi();

        try
        {
            // Every rule is one statement on one connection, whatever number of groups changed.
            var groupUpdates = changedGroups.Select(x => new
            {
                GroupID = x.GroupID,
                RuleText = x.GetInstructions(),
                StepNumber = x.Sequence,
                Active = x.Active,
                GroupName = x.GroupName
            }).ToList();

            databaseService.Execute(
                "UPDATE [CustomGroups] SET [RuleText] = @RuleText, [StepNumber] = @StepNumber, [Active] = @Active, [GroupName] = @GroupName WHERE [GroupID] = @GroupID",
                groupUpdates);

            // The SKUs only move for groups whose membership changed.
            var membershipChanged = changedGroups.Where(x => x.SkusChanged).ToList();

            var saved = 0;

            foreach (var group in membershipChanged)
            {
                saved++;
                BusyMessage = $"Saving group SKUs ({saved:N0} of {membershipChanged.Count:N0})...";
                PumpUi();

                SaveGroupSkus(group);
            }

            foreach (var group in changedGroups)
            {
                // The Save button is the explicit "the data is correct" gesture: clear the flag
                // and treat whatever is on screen as the new original (its rounding too).
                if (group.BadRoundingScheme)
                {
                    group.BadRoundingScheme = false;
                }

                group.UpdateOriginalValuesAfterSave();
            }

            // This is cleared only after every statement above succeeded. If anything throws, the
            // flag stays set and the user can save again.
            IsDirty = false;

            // Re-flag the groups whose saved rules carry no price level.
            FlagGroupsThatCannotPrice();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving custom groups");
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces one group's SKU membership. SaveGroup calls it only for groups
    /// whose membership actually changed.
    /// </summary>
    private void SaveGroupSkus(CustomGroupViewModel group)
    {
        // The diff compares SKU strings exactly, by case, through the default HashSet comparer. A
        // SKU that differs only in case counts as removed and re-added, though import and add
        // compare ignoring case.
        var existingSkus = databaseService.Find<CustomGroupSku>(x => x.Where($"GroupID={group.GroupID}")).ToList();
        var existingDatabaseSkuList = existingSkus.Select(x => x.Sku).ToHashSet();
        var currentSkuList = group.Skus.Select(x => x.Sku).ToHashSet();

        // Deletes run before inserts. An entry removed and then re-added under the same SKU never
        // exists twice at the same moment.
        foreach (var sku in existingSkus.Where(x => !currentSkuList.Contains(x.Sku)).ToList())
        {
            databaseService.Execute("DELETE FROM [CustomGroupSkus] WHERE GroupID = @GroupID AND SKU = @Sku",
                new { GroupID = group.GroupID, Sku = sku.Sku });
        }

        foreach (var sku in group.Skus.Where(x => !existingDatabaseSkuList.Contains(x.Sku)).ToList())
        {
            databaseService.Insert(new CustomGroupSku { GroupID = group.GroupID, Sku = sku.Sku });
        }

        // Reload so the grid shows the descriptions the lookup just resolved.
        group.Skus = new ObservableCollection<CustomGroupSkuViewModel>(GetGroupSkuDetail(group.GroupID));
    }

    /// <summary>
    /// Lets the window's bindings catch up between the heavier save operations.
    /// </summary>
    private void PumpUi()
    {
        // An empty synchronous Invoke at Render priority returns only after the dispatcher has
        // processed everything at Render priority or higher. The busy message then paints even
        // though SaveGroup runs on the UI thread.
        dispatcher?.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    }

    #endregion

    #region Miscellaneous methods

    /// <summary>
    /// Used by CreateNewGroup and CopyGroup to test for duplicate group names before running dialog.
    /// </summary>
    /// <returns>
    /// True if the name is allowable.
    /// </returns>
    /// <param name="schemeNameViewModel">The data validated.</param>
    private bool CanUseGroupName(RoundingSchemeNameInputViewModel schemeNameViewModel)
    {
        // The Save button is disabled while the name is null or empty. A name of only spaces still
        // passes this check.
        if (string.IsNullOrEmpty(schemeNameViewModel.SchemeName))
        {
            return false;               // Can't add a blank scheme name
        }

        // Names are unique per strategy — the same name in another strategy is a different scheme.
        // The list selects case-sensitively; both directions compare ignoring case, because
        // SQL Server collations do, so matching case here would pass names the save then rejects.
        var existingGroups = databaseService.Query<CustomGroup>("SELECT * FROM [CustomGroups] WHERE [StrategyName] = @StrategyName AND [GroupName] = @GroupName;",
                new { StrategyName = ActiveStrategyName, GroupName = schemeNameViewModel.SchemeName })
            .ToList();

        if (existingGroups.Count == 0)
        {
            return true;
        }

        // The query compares by the database collation. This second check compares ignoring case,
        // so a name is rejected if any stored name in the strategy matches it ignoring case.
        return !existingGroups.Any(x => x.GroupName.Equals(schemeNameViewModel.SchemeName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Tracks the group's dirty state and keeps the Save button in step.</summary>
    private void CustomGroup_OnIsDirty(object sender, bool isDirty)
    {
        IsDirty = isDirty;
        RaisePropertyChanged(nameof(RevertVisible));
    }

    /// <summary>Surfaces a group that could not be fully loaded.</summary>
    private void CustomGroup_OnLoadingError(object sender, string errorMessage)
    {
        MessageBoxService.ShowMessage(errorMessage, "Loading Error", MessageButton.OK, MessageIcon.Warning);
    }

    /// <summary>
    /// Prompts the user to enter a group name. Used by CreateNewGroup and CopyGroup.
    /// </summary>
    /// <param name="title">The window title.</param>
    /// <param name="message">The text shown above the name box (e.g. "Enter the name of the new group").</param>
    /// <param name="saveButtonText">The caption of the dialog's save button.</param>
    /// <param name="seedText">Prefills the name box — the next unused "Copy of ..." name, for example.</param>
    /// <returns>the text entered</returns>
    private string GetGroupName(string title, string message, string saveButtonText, string seedText)
    {
        // The dialog is seeded with rounding scheme names, which come from a different list from
        // group names. Group name uniqueness is checked only by CanUseGroupName.
        var schemeNameViewModel = RoundingSchemeNameInputViewModel.Create(message, roundingSchemeService.RoundingSchemeNames);

        if (!string.IsNullOrEmpty(seedText))
        {
            schemeNameViewModel.SchemeName = seedText;
        }

        var saveCommand = new UICommand
        {
            Caption = saveButtonText,
            IsCancel = false,
            IsDefault = true,
            Command = new DelegateCommand<CancelEventArgs>(
                x => { }, x => CanUseGroupName(schemeNameViewModel))
        };

        var cancelCommand = new UICommand
        {
            Id = MessageBoxResult.Cancel,
            Caption = "Cancel",
            IsCancel = true,
            IsDefault = false
        };

        return DialogServiceSchemeName.ShowDialog([saveCommand, cancelCommand], title, schemeNameViewModel) ==
                    saveCommand
            ? schemeNameViewModel.SchemeName
            : string.Empty;
    }
    #endregion

    #region Sorting

    /// <summary>
    /// Retrieves the Skus of a group with their descriptions, looking up and storing any missing descriptions.
    /// </summary>
    /// <remarks>If a Sku is not found in the database, the returned CustomGroupSkuViewModel carries
    /// an error message and the HasError flag for that Sku.</remarks>
    /// <param name="GroupID">The group whose Skus are loaded.</param>
    /// <returns>A list of CustomGroupSkuViewModel objects</returns>
    private List<CustomGroupSkuViewModel> GetGroupSkuDetail(int GroupID)
    {
        IsBusy = true;

        var customGroupSkuList = new List<CustomGroupSkuViewModel>();

        using (var timerLog = DI.Get<TimerLogService>())
        {
            timerLog.LogStart("GetGroupSkuDetail");

            try
            {
                // GroupID is an int put into the WHERE text, so no user text enters this clause.
                var customGroup = databaseService.Find<CustomGroup>(x => x.Where($"GroupID={GroupID}")).FirstOrDefault();

                if (customGroup != null)
                {
                    progressUpdater.SetSplashScreenState("Getting Group Skus for " + customGroup.GroupName, "");
                }

                // Just get data from the `CustomGroupSkus` table
                var dbGroupSkus = databaseService.Find<CustomGroupSku>(x => x.Where($"GroupID={GroupID}")).ToList();

                // Get a list of rows in the group that have no Sku
                var emptySkuList = dbGroupSkus.Where(x => string.IsNullOrEmpty(x?.Sku)).ToList();

                // Remove any items from the CustomGroupsSkus table that have a null or empty string for Sku
                if (emptySkuList.Count > 0)
                {
                    // Rows with no SKU are removed from the database on every load, so they never
                    // reach the grid or later saves.
                    emptySkuList
                        .ForEach(s => databaseService.Delete(s));
                }

                timerLog.LogEvent($"Loaded {dbGroupSkus.Count} Group Skus");

                // Rows with a stored real description are shown as they are. Only rows that are
                // blank or marked "Not in Database" are looked up again.
                var skuEntityListWithDescription = dbGroupSkus.Where(x => !string.IsNullOrEmpty(x.Description) && x.Description != "Not in Database").ToList();
                timerLog.LogEvent($"{skuEntityListWithDescription.Count} Skus have Description");

                // Add Skus with descriptions to the return list
                foreach (var v in skuEntityListWithDescription)
                {
                    customGroupSkuList.Add(CustomGroupSkuViewModel.Create(v.Sku, v.Description, true));
                }

                var skusNoDescription = dbGroupSkus.Where(x => string.IsNullOrEmpty(x.Description) || x.Description == "Not in Database").Select(x => x.Sku).ToList();
                timerLog.LogEvent($"{skusNoDescription.Count} Skus Need Attention (No Description)");

                if (skusNoDescription.Count > 0)
                {
                    if (customGroup != null)
                    {
                        progressUpdater.SetSplashScreenState("Updating Skus without Description in Group " + customGroup.GroupName, "");
                    }
                    timerLog.LogEvent($"Looking up/Updating Sku Description for {skusNoDescription.Count} Skus without Descriptions");
                }

                var currentSku = 0;
                // Query details for the provided Sku codes from the database, 100 at a time
                foreach (var batchSkus in skusNoDescription.Chunk(100))
                {
                    currentSku += batchSkus.Length;
                    progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(currentSku, skusNoDescription.Count));

                    // "{mainTableName}" is a placeholder that GetSkuDetails fills with each table
                    // name in turn.
                    var results = GetSkuDetails("SELECT Sku, MAX(Description) AS Description FROM [{mainTableName}] WHERE Sku IN @Skus GROUP BY Sku", [.. batchSkus]);

                    // Update the CustomGroupsSkus table with found descriptions. Otherwise, no description will be saved
                    // for the item (Sku) and the search above for Description will run EVERY TIME a group is accessed so performance goes way down
                    foreach (var s in results)
                    {
                        // "Not in Database" results are stored too, so a missing SKU keeps its
                        // placeholder and is looked up again on every load.
                        databaseService.Execute("UPDATE CustomGroupSkus SET [Description] = @Description WHERE GroupID = @GroupID AND  [SKU] = @SKU",
                        new { Description = s.Description, GroupID = GroupID, SKU = s.Sku });
                    }


                    customGroupSkuList.AddRange(results);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading Skus for custom group {GroupID}", GroupID);
                throw;
            }
            finally
            {
                IsBusy = false;
            }

            return customGroupSkuList;
        }
    }

    /// <summary>
    /// Gets a string containing the new Skus returned from the GroupSkusAddView window.
    /// </summary>
    private string GetNewGroupSkus()
    {
        var groupSkusAddViewModel = GroupSkusAddViewModel.Create();

        var saveCommand = new UICommand
        {
            Caption = "Add",
            IsCancel = false,
            IsDefault = true,
            Command = new DelegateCommand<CancelEventArgs>(
                x => { }, x => groupSkusAddViewModel.CanSave())
        };

        var cancelCommand = new UICommand
        {
            Id = MessageBoxResult.Cancel,
            Caption = "Cancel",
            IsCancel = true,
            IsDefault = false
        };

        return DialogService_GroupSkuAddView.ShowDialog([saveCommand, cancelCommand], "Add Skus to " + selectedGroup.GroupName, groupSkusAddViewModel) ==
                    saveCommand
                    && !string.IsNullOrEmpty(groupSkusAddViewModel.Skus)
            ? groupSkusAddViewModel.Skus
            : string.Empty;
    }

    /// <summary>
    /// Used to get Sku and Description given a list of List&lt;string&gt; for Sku to get the details of.
    /// Looks in mainTableNamesToSearch (from SQL ALLMAIN) to get the details.
    /// </summary>
    /// <param name="sql">command text.</param>
    /// <param name="skusInGroup">List&lt;string&gt; for Sku to get the details for in custom group</param>
    /// <returns>A List of CustomGroupSkuViewModels.</returns>
    private List<CustomGroupSkuViewModel> GetSkuDetails(string sql, List<string> skusInGroup)
    {
        var customGroupSkus = new List<CustomGroupSkuViewModel>();

        try
        {
            // Create a copy of mainTableNamesToSearch to avoid modifying the original
            var tablesToProcess = new List<string>(mainTableNamesToSearch);

            // Iterate over the tables to process
            while (tablesToProcess.Count > 0 && skusInGroup.Count > 0)
            {
                var tableName = tablesToProcess.First();

                // Query the database to retrieve SKU details for the given table and SKUs
                foreach (var skuCsv in databaseService.Query<CustomGroupSkuViewModel>(sql.Replace("{mainTableName}", tableName), new { Skus = skusInGroup.ToArray() }) ?? [])
                {
                    // Remove SKU from the list if found in database
                    if (skuCsv != null && skuCsv.Sku != null && skusInGroup.Contains(skuCsv.Sku))
                    {
                        skusInGroup.Remove(skuCsv.Sku);
                    }

                    // Add the retrieved SKU details to the custom group SKU view model collection
                    var customGroupSku = CustomGroupSkuViewModel.Create(skuCsv.Sku, skuCsv.Description, true);
                    customGroupSkus.Add(customGroupSku);
                }

                // Remove this table from the list of tables to process
                tablesToProcess.Remove(tableName);
            }
            // Whatever no table returned is given the "Not in Database" placeholder that
            // RemoveSkusButtonClicked later searches for.
            foreach (var sku in skusInGroup)
            {
                var customGroupSku = CustomGroupSkuViewModel.Create(sku, "Not in Database", true);
                customGroupSku.HasError = true;
                customGroupSku.ErrorMessage = $"Sku {sku} not found in Database";
                customGroupSkus.Add(customGroupSku);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error looking up Sku descriptions");
            throw;
        }

        return customGroupSkus;
    }

    /// <summary>
    /// An async void event handler: only the import branch awaits, so its exceptions are caught
    /// here before they can reach the dispatcher.
    /// </summary>
    private async void GroupModel_OnGroupImportExportDelete(object sender, string e)
    {
        if (sender is CustomGroupViewModel groupViewModel)
        {
            switch (e)
            {
                case "ImportSkus":
                    try
                    {
                        await GroupSkusImport(groupViewModel);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Custom group Sku import failed");
                        MessageBoxService.ShowMessage($"The Sku import failed:\n\n{ex.Message}",
                            "Import Group Skus", MessageButton.OK, MessageIcon.Error);
                    }
                    break;

                case "ExportSkus":
                    GroupSkusExport(groupViewModel);
                    break;

                case "DeleteSkus":
                    GroupSkusDelete(groupViewModel);
                    break;
            }
        }
    }

    private void GroupModel_OnRoundingEditClick(object sender, string e)
    {
        RoundingEdit();
    }

    private void GroupSkusDelete(CustomGroupViewModel groupViewModel)
    {
        var answer = MessageBoxService.ShowMessage($"Are you sure you want to DELETE ALL Group Skus in Group {groupViewModel.GroupName}?", "Delete Group Skus", MessageButton.YesNo, MessageIcon.Question);
        if (answer == MessageResult.Yes)
        {
            // DeleteGroupSku removes the Sku from the editable collection and persists the removal
            foreach (var sku in groupViewModel.Skus.Select(x => x.Sku).ToList())
            {
                groupViewModel.DeleteGroupSku(sku);
            }
        }
    }

    private void GroupSkusExport(CustomGroupViewModel groupViewModel)
    {
        if (groupViewModel.Skus?.Count > 0)
        {
            // Get name of custom group to export
            SaveFileDialogService.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            SaveFileDialogService.DefaultExt = "txt";
            ((DevExpress.Mvvm.UI.FileDialogServiceBase)SaveFileDialogService).InitialDirectory = applicationSettingsService.GetValue(ApplicationSettingKey.CustomGroupFileDialogImportDirectory, applicationSettingsService.GetDefaultImportPath());

            SaveFileDialogService.DefaultFileName = groupViewModel.GroupName + " Group Skus";
            if (SaveFileDialogService.ShowDialog() == true)
            {
                applicationSettingsService.SetValue(ApplicationSettingKey.CustomGroupFileDialogImportDirectory, SaveFileDialogService.File.DirectoryName);

                var exportFilename = SaveFileDialogService.File.GetFullName();
                // Each line is "sku,description". A description containing a comma is written
                // as-is, and FirstField reads only the SKU back on import.
                var groupSkuDescription = groupViewModel.Skus.Select(x => $"{x.Sku},{x.Description}").ToList();
                var lines = string.Join(Environment.NewLine, groupSkuDescription);
                File.WriteAllText(exportFilename, lines);

                MessageBoxService.ShowMessage($"Exported {groupViewModel.Skus.Count} to {exportFilename}.", "Export Skus", MessageButton.OK, MessageIcon.Information);
            }
        }
        else
        {
            MessageBoxService.ShowMessage("No Skus in Custom Group to Export", "Export Skus", MessageButton.OK, MessageIcon.Warning);
        }
    }

    /// <summary>
    /// Pick a file of Skus (txt/csv/xlsx/xls), add every valid Sku not already in the group, and
    /// report what was read, skipped, and added so the user can tell an empty import from a broken one.
    /// </summary>
    private async Task GroupSkusImport(CustomGroupViewModel groupViewModel)
    {
        OpenFileDialogService.Multiselect = false;
        OpenFileDialogService.Title = "Import Custom Group Skus";
        OpenFileDialogService.Filter = "Sku Lists (*.txt;*.csv;*.xlsx;*.xls)|*.txt;*.csv;*.xlsx;*.xls|" +
                                       "Text Files (*.txt;*.csv)|*.txt;*.csv|" +
                                       "Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls|" +
                                       "All Files (*.*)|*.*";
        OpenFileDialogService.FilterIndex = 0;
        ((DevExpress.Mvvm.UI.FileDialogServiceBase)OpenFileDialogService).InitialDirectory = applicationSettingsService.GetValue(
            ApplicationSettingKey.CustomGroupFileDialogImportDirectory, applicationSettingsService.GetDefaultImportPath());

        if (!OpenFileDialogService.ShowDialog())
        {
            return;
        }

        var importFile = OpenFileDialogService.Files.First();
        applicationSettingsService.SetValue(
            ApplicationSettingKey.CustomGroupFileDialogImportDirectory, importFile.DirectoryName);

        var filePath = importFile.GetFullName();
        List<string> rows;

        try
        {
            rows = await ReadSkuTokensAsync(filePath);
        }
        catch (ImportFileNotTextException ex)
        {
            MessageBoxService.ShowMessage(
                $"'{importFile.Name}' is {ex.Description} — not a list of Skus, so nothing was imported.\n\n" +
                "Export the Skus to a .txt or .csv file, or save the spreadsheet as .xlsx, and import that instead.",
                "Import Group Skus", MessageButton.OK, MessageIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to read custom group Sku import file {File}", filePath);
            MessageBoxService.ShowMessage($"'{importFile.Name}' could not be read:\n\n{ex.Message}",
                "Import Group Skus", MessageButton.OK, MessageIcon.Error);
            return;
        }

        // Keep valid Sku tokens; tally and report every row that was read but rejected,
        // by reason, so an unreadable file is reported rather than silently importing nothing.
        var skuTokens = new List<string>();
        var skippedReasons = new Dictionary<string, int>();

        foreach (var row in rows)
        {
            if (SkuTokenValidator.IsAcceptable(row, out var reason))
            {
                skuTokens.Add(row);
            }
            else
            {
                // GetValueOrDefault returns 0 for a reason not yet seen, so the first occurrence
                // counts as 1.
                skippedReasons[reason] = skippedReasons.GetValueOrDefault(reason) + 1;
            }
        }

        var skipped = skippedReasons.Values.Sum();

        if (skuTokens.Count == 0)
        {
            MessageBoxService.ShowMessage(
                $"No usable Skus were found in '{importFile.Name}'. Nothing was added.\n\n" +
                DescribeSkipped(skippedReasons),
                "Import Group Skus", MessageButton.OK, MessageIcon.Warning);
            return;
        }

        var existingSkus = databaseService.Find<CustomGroupSku>(x => x.Where($"GroupID={groupViewModel.GroupID}")).ToList();
        // Existing codes are compared ignoring case, and Add returns false for a repeat. This
        // skips SKUs already in the group as well as repeats within the file.
        var existingDatabaseSkuList = existingSkus.Select(x => x.Sku).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Now iterate through tokens and add them all
        var errorCount = 0;
        var added = 0;

        foreach (var item in skuTokens)
        {
            try
            {
                // Handle ALT Sku then search for matching Sku in ALLMAIN tables
                var skuToAdd = await ResolveAltSkuToPrimarySkuAsync(item);

                // Duplicates are checked after alternate SKU resolution, so an alternate SKU and
                // its primary SKU in one file add only one row.
                if (existingDatabaseSkuList.Add(skuToAdd))
                {
                    await AddCustomGroupSkuIfNotExistsAsync(groupViewModel.GroupID, skuToAdd, null);
                    added++;
                }
            }
            catch (Exception ex)
            {
                // errorCount instead of showing an error on each add as this will get so many error messages if a Database error occurs
                errorCount++;
                logger.LogError(ex, ex.Message);
            }
        }

        // Populate the Skus in the group with Sku details
        var groupSkus = GetGroupSkuDetail(groupViewModel.GroupID);
        groupViewModel.Skus = new ObservableCollection<CustomGroupSkuViewModel>(groupSkus);

        if (errorCount > 0)
        {
            MessageBoxService.ShowMessage($"There were {errorCount} Errors reading the import file.",
                                          "Import Group Sku Errors", MessageButton.OK, MessageIcon.Error);
        }

        // "added" counts only new rows. Repeats and SKUs already in the group are neither added
        // nor listed as skipped.
        var message = $"Added {added:n0} Skus to the Custom Group.";

        if (skipped > 0)
        {
            message += $"\n\n{DescribeSkipped(skippedReasons)}";
        }

        MessageBoxService.ShowMessage(message, "Import Group Skus", MessageButton.OK, MessageIcon.Information);
    }

    /// <summary>
    /// Refuses to read a recognisable non-text file as if it were a Sku list.
    /// </summary>
    private sealed class ImportFileNotTextException(string description) : Exception($"The selected file is not a text Sku list: {description}")
    {
        public string Description { get; } = description;
    }

    private async Task<List<string>> ReadSkuTokensAsync(string filePath)
    {
        // Only the first 8 KB are read to identify the file type. A shorter file sniffs from the
        // bytes actually read.
        var first = new byte[8192];
        int read;
        using (var stream = File.OpenRead(filePath))
        {
            read = stream.Read(first, 0, first.Length);
        }

        var kind = SkuTokenValidator.Sniff(first.AsSpan(0, read));

        switch (kind)
        {
            case ImportFileKind.Workbook:
            case ImportFileKind.LegacyOfficeDocument:
                return await ReadSkuTokensFromWorkbookAsync(filePath);

            case ImportFileKind.BinaryOrStructured:
            case ImportFileKind.Archive:
                throw new ImportFileNotTextException(SkuTokenValidator.Describe(kind));

            default:
                // Anything not recognised as a workbook or binary is read as text, one SKU per
                // line, keeping only the first field.
                return File.ReadAllLines(filePath).Select(FirstField).ToList();
        }
    }

    private async Task<List<string>> ReadSkuTokensFromWorkbookAsync(string filePath)
    {
        var dataTable = await excelImporter.LoadExcelToDataTableAsync(filePath);

        if (dataTable == null || dataTable.Columns.Count == 0)
        {
            return [];
        }

        // Honour an explicit SKU column when the sheet has one; otherwise take the first.
        var headerColumn = dataTable.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => c.ColumnName?.Contains("sku", StringComparison.OrdinalIgnoreCase) == true)
            ?? dataTable.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => LooksLikeSkuHeader(c.ColumnName));
        // The first column whose header mentions sku wins, then one mentioning item or product.
        // With none, the first column is used.
        var skuColumn = headerColumn ?? dataTable.Columns[0];

        var tokens = new List<string>();

        // A header can be a Sku itself; a plain list may have none.
        if (headerColumn == null && SkuTokenValidator.IsAcceptable(skuColumn.ColumnName, out _))
        {
            tokens.Add(skuColumn.ColumnName.Trim());
        }

        foreach (DataRow row in dataTable.Rows)
        {
            tokens.Add(row[skuColumn] is DBNull ? string.Empty : (row[skuColumn]?.ToString() ?? string.Empty).Trim());
        }

        return tokens;
    }

    /// <summary>
    /// Whether a column header names a Sku, so that import can pick the right column from a
    /// sheet that has more than one.
    /// </summary>
    private static bool LooksLikeSkuHeader(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return false;
        }

        var trimmed = header.Trim();

        return trimmed.Contains("sku", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("item", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("product", StringComparison.OrdinalIgnoreCase);
    }

    private static string FirstField(string line)
    {
        // Tab takes precedence over comma, and comma over space. For example, "A1,Widget Blue"
        // gives "A1", and "A1 Widget" gives "A1".
        return line.Contains('\t')
            ? line.Split('\t')[0].Trim()
            : line.Contains(',')
                ? line.Split(',')[0].Trim()
                : line.Contains(' ')
                    ? line.Split([' '], StringSplitOptions.None)[0].Trim()
                    : line.Trim();
    }

    /// <summary>Describes why rows were not taken, e.g. "12 lines that could not be split into Skus".</summary>
    private static string DescribeSkipped(Dictionary<string, int> skippedReasons)
    {
        var total = skippedReasons.Values.Sum();

        if (total == 0)
        {
            return string.Empty;
        }

        var lines = skippedReasons
            .OrderByDescending(x => x.Value)
            .Select(x => $"   {x.Value:n0} {x.Key}");

        // Reasons are listed most frequent first. Example: "Skipped 12 lines that were not valid
        // Skus:" followed by one count line per reason.
        return $"Skipped {total:n0} lines that were not valid Skus:\n{string.Join("\n", lines)}";
    }

    private MessageResult SaveChanges()
    {
        // With no message box service available the answer is Cancel, so Close and OnClose neither
        // save nor discard; OnClose also keeps the window open.
        return MessageBoxService != null
            ? MessageBoxService.ShowMessage("Would you like to save your changes?", "Save Changes", MessageButton.YesNoCancel, MessageIcon.Question)
            : MessageResult.Cancel;
    }

    /// <summary>
    /// Creates the CustomGroups subfolder if it is missing. If that fails, it falls back to
    /// creating the base folder, and then to the root of drive C.
    /// </summary>
    private string SchemeDirectory(string baseDirectory)
    {
        // Prefer the CustomGroups subdirectory; fall back to the base directory itself.
        var preferred = Path.Combine(baseDirectory, "CustomGroups");

        try
        {
            if (!System.IO.Directory.Exists(preferred))
            {
                System.IO.Directory.CreateDirectory(preferred);
            }

            return preferred;
        }
        catch (Exception)
        {
        }

        try
        {
            if (!System.IO.Directory.Exists(baseDirectory))
            {
                System.IO.Directory.CreateDirectory(baseDirectory);
            }

            return baseDirectory;
        }
        catch (Exception)
        {
        }

        // We should never get here but just in case, return a known fallback directory
        return @"C:\";
    }
    #endregion
}
