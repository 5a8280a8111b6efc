/*
 * Drives a dialog where the user chooses which data sections to back up or restore, in one of two
 * layouts. The legacy layout, set up by Initialize or InitializeV2, is a flat list of option view
 * models with one per section type. A three-state Pricing Strategy option is kept in step with its
 * Strategy Steps, Custom Groups and SKU exception options through SubPropertyChanged. The tree
 * layout, set up by InitializeV3ForBackupAsync or InitializeV3ForRestore, builds category nodes
 * with per-item children and keeps each section node in a field. UseTreeView is set only by the V3
 * initializers and decides which layout BackupRestoreOptions and HasSomethingSelected read from,
 * so an initializer must run before either is read.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Extensions;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.ViewModels;
/// <summary>
/// The virtual properties below are the ones DevExpress POCO view model generation can override to
/// raise change notifications when the class is created through that mechanism.
/// </summary>
[POCOViewModel]
public class BackupRestoreStrategyOptionsViewModel : ViewModelBase, IDisposable
{
    private ILogger<BackupRestoreStrategyOptionsViewModel> _logger = DI.LoggerFor<BackupRestoreStrategyOptionsViewModel>();
    /// <summary>
    /// Read by ItemSettings and BuildTree when options or nodes are created, so every initializer
    /// assigns it before building anything.
    /// </summary>
    private bool UseStoreGrouping = false;

    #region V3 TreeView support
    /// <summary>
    /// Each tree node takes the value current when it is built, so the V3 initializers set this
    /// before calling BuildTree. Backup mode switches it to "(none exist)".
    /// </summary>
    private string _disabledSuffix = "(not in this backup)";
    #endregion

    /// <summary>
    /// Legacy option list, filled only by Initialize or InitializeV2. SetModelSelected searches it
    /// by section type, and Dispose walks it to unsubscribe handlers. It stays null in tree mode.
    /// </summary>
    private List<BackupRestoreOptionViewModel>? backupOptions;
    /// <summary>
    /// Re-entrancy guard: while true, SubPropertyChanged ignores events, so a check state set
    /// programmatically does not trigger another round of parent and child syncing.
    /// </summary>
    private bool IgnoreRaisePropertyChanged = false;

    /// <summary>
    /// Section nodes are assigned in BuildTree and read by BuildOptionsFromTree. They stay null
    /// until a V3 initializer has run.
    /// </summary>
    private BackupTreeNodeViewModel? _strategyNode;
    private BackupTreeNodeViewModel? _roundingSchemesNode;
    private BackupTreeNodeViewModel? _costBreaksNode;
    private BackupTreeNodeViewModel? _minMaxNode;
    private BackupTreeNodeViewModel? _minimumMarginsNode;
    private BackupTreeNodeViewModel? _selectionBoxViewsNode;
    private BackupTreeNodeViewModel? _columnViewsNode;
    private BackupTreeNodeViewModel? _customFieldNamesNode;
    private BackupTreeNodeViewModel? _customSortOrdersNode;
    private BackupTreeNodeViewModel? _appSettingsNode;
    private BackupTreeNodeViewModel? _storeMatchUpsNode;
    private BackupTreeNodeViewModel? _storeGroupsNode;
    private BackupTreeNodeViewModel? _globalFileConfigsNode;

    #region V3 TreeView properties
    /// <summary>
    /// False until a V3 initializer runs. After that, the option and selection getters read tree
    /// state instead of the legacy option properties.
    /// </summary>
    public bool UseTreeView { get; private set; }
    public virtual ObservableCollection<BackupTreeNodeViewModel> TreeNodes { get; set; }
    /// <summary>
    /// Only the backup initializer sets this. The restore initializer leaves it at its current
    /// value.
    /// </summary>
    public virtual bool IsBackupMode { get; set; }
    public virtual bool UploadToCloud { get; set; }
    #endregion

    /// <summary>
    /// Legacy setup for the V1 model. A null model means backup mode, and AvailableInModel then
    /// reports every section as available.
    /// </summary>
    public void Initialize(BackupDataModel? model, VendorTypeEnum vendorType, bool useStoreGrouping)
    {
        this.Header  = model == null ? "Backup Options" : "Restore Options";
        this.Caption = model == null ? "Select the Items to Include in the Backup"
                                     : "Select the Items to Restore from Backup File.  NA items do not exist in the selected file.";
        UseStoreGrouping = useStoreGrouping;

        // The list build also assigns the option properties such as StrategySteps and
        // PricingStrategy, which the Process getters depend on.
        backupOptions = GetBackupOptionsFromModel(model);
        _logger.LogInformation("BackupRestoreStrategyOptionsViewModel initialized with {Count} options.", backupOptions.Count);
    }

    /// <summary>
    /// Legacy setup for a V2 model, always in restore mode. Availability comes from
    /// AvailableInModelV2 instead of the V1 checks.
    /// </summary>
    public void InitializeV2(BackupDataModelV2 modelV2, BackupFormatVersion formatVersion, VendorTypeEnum vendorType, bool useStoreGrouping)
    {
        // Only the V1 legacy format gets a header suffix. Any other format leaves the header as
        // plain "Restore Options".
        string formatSuffix = formatVersion == BackupFormatVersion.V1_Legacy ? " (Legacy Format)" : "";
        this.Header  = $"Restore Options{formatSuffix}";
        this.Caption = "Select the Items to Restore from Backup File.  NA items do not exist in the selected file.";
        UseStoreGrouping = useStoreGrouping;

        backupOptions = GetBackupOptionsFromModelV2(modelV2);
        _logger.LogInformation("BackupRestoreStrategyOptionsViewModel initialized with V2 model ({Format}), {Count} options.",
            formatVersion, backupOptions.Count);
    }

    /// <summary>
    /// Result handed to the backup or restore run. Tree mode builds it from node check states, and
    /// legacy mode builds it from the option properties.
    /// </summary>
    public BackupRestoreOptions BackupRestoreOptions
    {
        get
        {
            #region V3 TreeView path
            if (UseTreeView)
                return BuildOptionsFromTree();
            #endregion

            // Each flag goes through Process, so an option that is null, hidden or not fully
            // checked becomes false. Tree-only flags such as cost breaks are left at the type's
            // defaults here.
            return new BackupRestoreOptions() // Legacy path: card grid view
            {
                ProcessPricingStrategy     = ProcessPricingStrategy,
                ProcessStrategySteps       = ProcessStrategySteps,
                ProcessCustomGroups        = ProcessCustomGroups,
                ProcessSkuLevelExceptions  = ProcessSkuLevelExceptions,
                ProcessGlobalFileConfigs   = ProcessGlobalFileConfigs,
                ProcessStoreGroups         = ProcessStoreGroups,
                ProcessImportProcessing    = ProcessImportProcessing,
                ProcessStartupChecks       = ProcessStartupChecks,
                ProcessDatabaseConnections = ProcessDatabaseConnections,
                ProcessRoundingSchemes     = ProcessRoundingSchemes,
                ProcessViews               = ProcessViews,
                ProcessApplicationSettings = ProcessApplicationSettings,
            };
        }
    }

    #region Build BackupRestoreOptions from tree checkbox state
    /// <summary>
    /// Maps node check states into flags and per-item name lists. The name lists come from each
    /// node's GetSelectedItemKeys, and a flag-only node such as Minimum Margins gets no list.
    /// </summary>
    private BackupRestoreOptions BuildOptionsFromTree()
    {
        // A null node, or any state other than false, counts as selected. A partly checked node
        // therefore still turns its section on, with the selected keys narrowing it.
        static bool IsChecked(BackupTreeNodeViewModel? n) => n?.IsChecked != false;

        // One strategy node drives all four pricing-related flags, so in tree mode steps, custom
        // groups and SKU exceptions cannot be chosen apart from their strategies.
        return new BackupRestoreOptions
        {
            // Rounding & Pricing Rules
            ProcessPricingStrategy           = IsChecked(_strategyNode),
            ProcessStrategySteps             = IsChecked(_strategyNode),
            ProcessCustomGroups              = IsChecked(_strategyNode),
            ProcessSkuLevelExceptions        = IsChecked(_strategyNode),
            SelectedStrategyNames            = _strategyNode?.GetSelectedItemKeys(),
            ProcessRoundingSchemes           = IsChecked(_roundingSchemesNode),
            SelectedRoundingSchemeNames      = _roundingSchemesNode?.GetSelectedItemKeys(),
            ProcessCostBreaks                = IsChecked(_costBreaksNode),
            SelectedCostBreakNames           = _costBreaksNode?.GetSelectedItemKeys(),
            ProcessMinMaxStrategies          = IsChecked(_minMaxNode),
            SelectedMinMaxStrategyNames      = _minMaxNode?.GetSelectedItemKeys(),
            ProcessMinimumMargins            = IsChecked(_minimumMarginsNode),
            // Views & Layout
            ProcessSelectionBoxViews         = IsChecked(_selectionBoxViewsNode),
            SelectedSelectionBoxViewNames    = _selectionBoxViewsNode?.GetSelectedItemKeys(),
            ProcessColumnViews               = IsChecked(_columnViewsNode),
            SelectedColumnViewNames          = _columnViewsNode?.GetSelectedItemKeys(),
            ProcessCustomFieldNames          = IsChecked(_customFieldNamesNode),
            ProcessCustomSortOrders          = IsChecked(_customSortOrdersNode),
            // Configuration
            ProcessApplicationSettings      = IsChecked(_appSettingsNode),
            ProcessStoreMatchUps             = IsChecked(_storeMatchUpsNode),
            ProcessStoreGroups               = IsChecked(_storeGroupsNode),
            ProcessGlobalFileConfigs         = IsChecked(_globalFileConfigsNode),
        };
    }
    #endregion

    public virtual string Caption { get; set; }
    public virtual BackupRestoreOptionViewModel? CustomGroups { get; set; }
    public virtual BackupRestoreOptionViewModel? DatabaseConnections { get; set; }
    public virtual BackupRestoreOptionViewModel? GlobalFileConfigs { get; set; }

    #region HasSomethingSelected supports V3 tree mode
    /// <summary>
    /// Drives whether the dialog has anything to act on. It is re-raised from OnTreeNodeChanged and
    /// SubPropertyChanged, so bindings update as boxes are toggled.
    /// </summary>
    public virtual bool HasSomethingSelected
    {
        get
        {
            // Tree mode defers to each root node's HasAnyChecked and needs TreeNodes to be
            // populated.
            if (UseTreeView)
                return TreeNodes.Any(root => root.HasAnyChecked);

            // Legacy path: card grid list
            if (ProcessStrategySteps)     return true;
            if (ProcessCustomGroups)      return true;
            if (ProcessSkuLevelExceptions) return true;
            if (ProcessGlobalFileConfigs) return true;
            if (ProcessStoreGroups)       return true;
            if (ProcessImportProcessing)  return true;
            if (ProcessStartupChecks)     return true;
            if (ProcessDatabaseConnections) return true;
            if (ProcessRoundingSchemes)   return true;
            if (ProcessViews)             return true;
            if (ProcessApplicationSettings) return true;

            return false;
        }
    }
    #endregion

    public virtual string Header { get; set; }
    public virtual BackupRestoreOptionViewModel? ImportProcessing { get; set; }
    public virtual BackupRestoreOptionViewModel? PricingStrategy { get; set; }
    /// <summary>
    /// Each Process getter reduces its option to a plain bool through Process. They have no backing
    /// state and change only when the underlying option changes.
    /// </summary>
    public virtual bool ProcessCustomGroups { get { return Process(CustomGroups); } }
    public virtual bool ProcessDatabaseConnections { get { return Process(DatabaseConnections); } }
    public virtual bool ProcessGlobalFileConfigs { get { return Process(GlobalFileConfigs); } }
    public virtual bool ProcessImportProcessing { get { return Process(ImportProcessing); } }
    public virtual bool ProcessPricingStrategy { get { return Process(PricingStrategy); } }
    public virtual bool ProcessRoundingSchemes { get { return Process(RoundingSchemes); } }
    public virtual bool ProcessSkuLevelExceptions { get { return Process(SkuLevelExceptions); } }
    public virtual bool ProcessStartupChecks { get { return Process(StartupChecks); } }
    public virtual bool ProcessStoreGroups { get { return Process(StoreGroups); } }
    public virtual bool ProcessStrategySteps { get { return Process(StrategySteps); } }
    public virtual bool ProcessApplicationSettings { get { return Process(ApplicationSettingsOption); } }
    public virtual bool ProcessViews { get { return Process(Views); } }
    public virtual BackupRestoreOptionViewModel? RoundingSchemes { get; set; }
    public virtual BackupRestoreOptionViewModel? SkuLevelExceptions { get; set; }
    public virtual BackupRestoreOptionViewModel? StartupChecks { get; set; }
    public virtual BackupRestoreOptionViewModel? StoreGroups { get; set; }
    public virtual BackupRestoreOptionViewModel? StrategySteps { get; set; }
    public virtual BackupRestoreOptionViewModel? ApplicationSettingsOption { get; set; }
    public virtual BackupRestoreOptionViewModel? Views { get; set; }

    /// <summary>
    /// Tree setup for backup, where the counts come from the current data through the inventory
    /// service instead of from a file.
    /// </summary>
    public async Task InitializeV3ForBackupAsync(IBackupInventoryService inventoryService, VendorTypeEnum vendorType, bool useStoreGrouping)
    {
        Header = "Backup Options";
        Caption = "Select the items to include in the backup. Expand categories to select individual items.";
        UseStoreGrouping = useStoreGrouping;
        // These assignments must come before BuildTree, because BuildTree reads UseStoreGrouping
        // and every node copies _disabledSuffix.
        UseTreeView = true;
        IsBackupMode = true;
        _disabledSuffix = "(none exist)";

        // The six queries are awaited one after another. A failing query propagates before any
        // tree is built, which leaves the earlier TreeNodes contents in place.
        var strategies = await inventoryService.GetPricingStrategySummariesAsync();
        var roundingSchemes = await inventoryService.GetNonSystemRoundingSchemeNamesAsync();
        var costBreaks = await inventoryService.GetCostBreakNamesAsync();
        var minMaxStrategies = await inventoryService.GetMinMaxStrategyNamesAsync();
        var selectionBoxViews = await inventoryService.GetSelectionBoxViewNamesAsync();
        var columnViews = await inventoryService.GetColumnViewNamesAsync();

        // Backup has no file to check against, so every flag-only leaf is passed as present. Store
        // Groups is still disabled when store grouping is off.
        BuildTree(strategies, roundingSchemes, costBreaks, minMaxStrategies,
                  selectionBoxViews, columnViews, true, true, true, true, true, true, true);

        _logger.LogInformation("Backup tree initialized with {Count} root nodes", TreeNodes.Count);
    }

    /// <summary>
    /// Tree setup for restore. Node availability follows what the loaded V3 model contains, and
    /// missing sections show as disabled with the "(not in this backup)" suffix.
    /// </summary>
    public void InitializeV3ForRestore(BackupDataModelV3 model, BackupFormatVersion fmt, VendorTypeEnum vendorType, bool useStoreGrouping)
    {
        // Older formats are labelled as legacy in the header. Any other format, including the
        // current one, adds no suffix.
        string formatSuffix = fmt switch {
            BackupFormatVersion.V1_Legacy  => " (Legacy V1)",
            BackupFormatVersion.V2_Current => " (Legacy V2)",
            _                              => ""
        };
        Header = $"Restore Options{formatSuffix}";
        Caption = "Select the items to restore. Expand categories to select individual items. NA items do not exist in the file.";
        UseStoreGrouping = useStoreGrouping;
        UseTreeView = true;
        _disabledSuffix = "(not in this backup)";

        // Per-strategy child counts feed the detail text in BuildTree. A null collection counts as
        // 0, so its part is left out of the label.
        var strategies = model.PricingStrategies.Select(s => new BackupItemSummary
        {
            Name = s.Name,
            StepCount = s.Steps?.Count ?? 0,
            CustomGroupCount = s.CustomGroups?.Count ?? 0,
            SkuExceptionCount = s.SkuLevelExceptions?.Count ?? 0
        }).ToList();

        var roundingSchemes = GetRoundingSchemeNamesForRestore(model);
        var costBreaks = model.CostBreaks.Select(c => c.Name).ToList();
        // A strategy with no name still gets a tree child, labelled "Unknown".
        var minMaxStrategies = model.MinMaxStrategies.Select(m => m.Name ?? "Unknown").ToList();
        var selectionBoxViews = model.SelectionBoxViews.Select(v => v.ViewName).ToList();
        var columnViews = model.ColumnViews.Select(v => v.ViewName).ToList();

        // Presence flags for the leaf sections. These six collections are read directly, while
        // StoreGroups and GlobalFileConfigs below are null-tolerant.
        bool hasMinMargins = model.MinimumMargins.Count > 0;
        bool hasCustomFields = model.CustomFieldNames.Count > 0;
        bool hasSortOrders = model.CustomSortOrders.Count > 0;
        bool hasAppSettings = model.ApplicationSettings.Count > 0;
        bool hasStoreMatch = model.StoreMatchUps.Count > 0;
        // A lifted comparison against a null collection yields false, so a file with no store
        // groups shows that leaf as disabled.
        bool hasStoreGroups = model.StoreGroups?.Count > 0;
        bool hasGlobalConfigs = model.GlobalFileConfigs?.Count > 0;

        BuildTree(strategies, roundingSchemes, costBreaks, minMaxStrategies,
                  selectionBoxViews, columnViews, hasMinMargins, hasCustomFields, hasSortOrders,
                  hasAppSettings, hasStoreMatch, hasStoreGroups, hasGlobalConfigs);

        _logger.LogInformation("Restore tree initialized ({Format}), {Count} root nodes", fmt, TreeNodes.Count);
    }

    #nullable enable
    /// <summary>
    /// A null GlobalFileConfigs yields an empty list. The section match and the duplicate removal
    /// both ignore case, for example "Std", "std", "Alt" become "Alt", "Std", keeping the first
    /// spelling seen.
    /// </summary>
    private static List<string> GetRoundingSchemeNamesForRestore(BackupDataModelV3 model)
    {
        // Names live on BackupGlobalFileConfigModel.Name with Section == "ROUNDING"; distinct + ordered.
        return model.GlobalFileConfigs?
            .Where(x => x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => x.Name!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n)
            .ToList() ?? new List<string>();
    }
    #nullable disable

    /// <summary>
    /// Rebuilds the tree as four roots: Pricing Strategies, then the Rounding &amp; Pricing Rules,
    /// Views &amp; Layout and Configuration groups. Each section node is stored in its field for
    /// BuildOptionsFromTree.
    /// </summary>
    private void BuildTree(
        List<BackupItemSummary> strategies,
        List<string> roundingSchemes,
        List<string> costBreaks,
        List<string> minMaxStrategies,
        List<string> selectionBoxViews,
        List<string> columnViews,
        bool hasMinimumMargins = true,
        bool hasCustomFieldNames = true,
        bool hasCustomSortOrders = true,
        bool hasAppSettings = true,
        bool hasStoreMatchUps = true,
        bool hasStoreGroups = true,
        bool hasGlobalFileConfigs = true)
    {
        // Clearing first means a repeated initialization replaces the roots instead of adding a
        // second set.
        TreeNodes.Clear();

        // The strategy root is expanded and is enabled and checked only when at least one strategy
        // exists.
        _strategyNode = new BackupTreeNodeViewModel
        {
            Name = "Pricing Strategies",
            IsExpanded = true,
            IsEnabled = strategies.Count > 0,
            IsChecked = strategies.Count > 0,
            SectionType = BackupRestoreSectionType.PricingStrategy,
            DisabledSuffix = _disabledSuffix
        };

        foreach (var s in strategies)
        {
            // Builds the detail text from non-zero counts with simple plurals. For example, steps
            // 1, groups 3 and exceptions 0 give "(1 step, 3 groups)".
            var details = new List<string>();
            if (s.StepCount > 0) details.Add($"{s.StepCount} step{(s.StepCount != 1 ? "s" : "")}");
            if (s.CustomGroupCount > 0) details.Add($"{s.CustomGroupCount} group{(s.CustomGroupCount != 1 ? "s" : "")}");
            if (s.SkuExceptionCount > 0) details.Add($"{s.SkuExceptionCount} exception{(s.SkuExceptionCount != 1 ? "s" : "")}");

            // When every count is zero, the child gets a null detail instead of empty parentheses.
            // The strategy name is passed both as the label and as the final argument.
            _strategyNode.AddChild(s.Name, details.Count > 0 ? $"({string.Join(", ", details)})" : null, null, s.Name);
        }
        // Root and section nodes are subscribed so that check changes re-raise
        // HasSomethingSelected.
        _strategyNode.PropertyChanged += OnTreeNodeChanged;
        TreeNodes.Add(_strategyNode);

        // ── Rounding & Pricing Rules ──
        var roundingGroup = new BackupTreeNodeViewModel { Name = "Rounding & Pricing Rules", IsExpanded = true };

        // Section nodes with item lists start collapsed. They are enabled and checked only when
        // the list is non-empty.
        _roundingSchemesNode = MakeSectionNode("Rounding Schemes", roundingSchemes, BackupRestoreSectionType.RoundingSchemes);
        roundingGroup.AddChild(_roundingSchemesNode);

        _costBreaksNode = MakeSectionNode("Cost Breaks", costBreaks, BackupRestoreSectionType.CostBreaks);
        roundingGroup.AddChild(_costBreaksNode);

        _minMaxNode = MakeSectionNode("Min/Max Strategies", minMaxStrategies, BackupRestoreSectionType.MinMaxStrategies);
        roundingGroup.AddChild(_minMaxNode);

        // A flag-only leaf with no children. Its checked state maps straight to a single Process
        // flag.
        _minimumMarginsNode = MakeLeafNode("Minimum Margins (SKU-level)", hasMinimumMargins, BackupRestoreSectionType.MinimumMargins);
        roundingGroup.AddChild(_minimumMarginsNode);

        roundingGroup.PropertyChanged += OnTreeNodeChanged;
        TreeNodes.Add(roundingGroup);

        // ── Views & Layout ──
        var viewsGroup = new BackupTreeNodeViewModel { Name = "Views & Layout", IsExpanded = true };

        _selectionBoxViewsNode = MakeSectionNode("Selection Box Views", selectionBoxViews, BackupRestoreSectionType.SelectionBoxViews);
        viewsGroup.AddChild(_selectionBoxViewsNode);

        _columnViewsNode = MakeSectionNode("Column Views", columnViews, BackupRestoreSectionType.ColumnViews);
        viewsGroup.AddChild(_columnViewsNode);

        _customFieldNamesNode = MakeLeafNode("Custom Field Names", hasCustomFieldNames, BackupRestoreSectionType.CustomFieldNames);
        viewsGroup.AddChild(_customFieldNamesNode);

        _customSortOrdersNode = MakeLeafNode("Custom Sort Orders", hasCustomSortOrders, BackupRestoreSectionType.CustomSortOrders);
        viewsGroup.AddChild(_customSortOrdersNode);

        viewsGroup.PropertyChanged += OnTreeNodeChanged;
        TreeNodes.Add(viewsGroup);

        // ── Configuration ──
        var configGroup = new BackupTreeNodeViewModel { Name = "Configuration", IsExpanded = true };

        _appSettingsNode = MakeLeafNode("Application Settings", hasAppSettings, BackupRestoreSectionType.ApplicationSettings);
        configGroup.AddChild(_appSettingsNode);

        _storeMatchUpsNode = MakeLeafNode("Store Match-Up Configurations", hasStoreMatchUps, BackupRestoreSectionType.StoreMatchUpConfigs);
        configGroup.AddChild(_storeMatchUpsNode);

        // Store Groups needs both data present and store grouping turned on. Otherwise it is
        // disabled and unchecked in both backup and restore.
        _storeGroupsNode = MakeLeafNode("Store Groups", hasStoreGroups && UseStoreGrouping, BackupRestoreSectionType.StoreGroups);
        configGroup.AddChild(_storeGroupsNode);

        _globalFileConfigsNode = MakeLeafNode("Global File Configs (misc)", hasGlobalFileConfigs, BackupRestoreSectionType.GlobalFileConfigs);
        configGroup.AddChild(_globalFileConfigsNode);

        configGroup.PropertyChanged += OnTreeNodeChanged;
        TreeNodes.Add(configGroup);
    }

    /// <summary>
    /// Builds a category node with one child per name, passing the name as both label and final
    /// argument. An empty list gives a disabled, unchecked node that shows _disabledSuffix.
    /// </summary>
    private BackupTreeNodeViewModel MakeSectionNode(string name, List<string> items, BackupRestoreSectionType sectionType)
    {
        var node = new BackupTreeNodeViewModel
        {
            Name = name,
            IsEnabled = items.Count > 0,
            IsChecked = items.Count > 0,
            IsExpanded = false,
            SectionType = sectionType,
            DisabledSuffix = _disabledSuffix
        };

        foreach (var item in items)
            node.AddChild(item, null, null, item);

        node.PropertyChanged += OnTreeNodeChanged;
        return node;
    }

    /// <summary>
    /// Builds a child-less leaf whose enabled and checked states both equal the enabled argument.
    /// </summary>
    private BackupTreeNodeViewModel MakeLeafNode(string name, bool enabled, BackupRestoreSectionType sectionType)
    {
        var node = new BackupTreeNodeViewModel
        {
            Name = name,
            IsEnabled = enabled,
            IsChecked = enabled, // leaf nodes default to checked when enabled
            SectionType = sectionType,
            DisabledSuffix = _disabledSuffix
        };

        node.PropertyChanged += OnTreeNodeChanged;
        return node;
    }

    /// <summary>
    /// Only IsChecked changes matter here. Other node property changes, such as expansion, are
    /// ignored.
    /// </summary>
    private void OnTreeNodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BackupTreeNodeViewModel.IsChecked))
        {
            RaisePropertyChanged(nameof(HasSomethingSelected));
        }
    }

    /// <summary>
    /// Removes the legacy list's SubPropertyChanged handlers, so option objects obtained from DI no
    /// longer call back into this instance.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from property changed events to prevent memory leaks
        backupOptions?.ForEach(x => x.PropertyChanged -= SubPropertyChanged);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// V1 availability check for one section. A section is available when its backing collection is
    /// non-null and non-empty.
    /// </summary>
    private bool AvailableInModel(BackupDataModel? model, BackupRestoreSectionType sectionType)
    {
        if (model is not null)
        {
            switch (sectionType)
            {
                case BackupRestoreSectionType.StrategySteps: return model.BackupStrategySteps != null && model.BackupStrategySteps.Count > 0;
                // Always true here. The Pricing Strategy option's real availability is computed
                // later from its three children.
                case BackupRestoreSectionType.PricingStrategy: return true;
                case BackupRestoreSectionType.CustomGroups: return model.BackupCustomGroups != null && model.BackupCustomGroups.Count >= 0;
                case BackupRestoreSectionType.SkuLevelExceptions: return model.BackupSkuLevelExceptions != null && model.BackupSkuLevelExceptions.Count > 0;
                case BackupRestoreSectionType.GlobalFileConfigs: return model.BackupGlobalFileConfigs != null && model.BackupGlobalFileConfigs.Count > 0;
                case BackupRestoreSectionType.StoreGroups: return model.BackupStoreGroups != null && model.BackupStoreGroups.Count > 0;
                case BackupRestoreSectionType.ImportProcessing: return model.BackupImportProcessings != null && model.BackupImportProcessings.Count > 0;
                case BackupRestoreSectionType.StartupChecks: return model.BackupStartupChecks != null && model.BackupStartupChecks.Count > 0;
                case BackupRestoreSectionType.DatabaseConnections: return model.BackupDatabaseConnections != null && model.BackupDatabaseConnections.SqlServers != null && model.BackupDatabaseConnections.SqlServers.Count > 0;
                case BackupRestoreSectionType.RoundingSchemes: return model.BackupRoundingSchemes != null && model.BackupRoundingSchemes.Count > 0;
                case BackupRestoreSectionType.Views: return model.BackupViews != null && model.BackupViews.Count > 0;
                // V1 files never offer application settings, so that option is always unavailable
                // for a V1 restore.
                case BackupRestoreSectionType.ApplicationSettings: return false; // V1 doesn't have this, V2+ does
            }
        }
        // A null model (backup mode) or a section with no case above is treated as available.
        return true;
    }

    /// <summary>
    /// V2 availability check, where the strategy-related sections are found inside each pricing
    /// strategy instead of in top-level collections.
    /// </summary>
    private bool AvailableInModelV2(BackupDataModelV2? model, BackupRestoreSectionType sectionType)
    {
        if (model is not null)
        {
            switch (sectionType)
            {
                case BackupRestoreSectionType.StrategySteps:
                    // Available when at least one strategy has a step. A null Steps fails the
                    // lifted comparison and counts as none.
                    return model.BackupPricingStrategies is not null &&
                           model.BackupPricingStrategies.Any(s => s.Steps?.Count > 0);
                case BackupRestoreSectionType.PricingStrategy:
                    return model.BackupPricingStrategies is not null && model.BackupPricingStrategies.Count > 0;
                case BackupRestoreSectionType.CustomGroups:
                    return model.BackupPricingStrategies is not null &&
                           model.BackupPricingStrategies.Any(s => s.CustomGroups?.Count > 0);
                case BackupRestoreSectionType.SkuLevelExceptions:
                    return model.BackupPricingStrategies is not null &&
                           model.BackupPricingStrategies.Any(s => s.SkuLevelExceptions?.Count > 0);
                case BackupRestoreSectionType.GlobalFileConfigs:
                    return model.BackupGlobalFileConfigs is not null && model.BackupGlobalFileConfigs.Count > 0;
                case BackupRestoreSectionType.StoreGroups:
                    return model.BackupStoreGroups is not null && model.BackupStoreGroups.Count > 0;
                case BackupRestoreSectionType.ImportProcessing:
                    return model.BackupImportProcessings is not null && model.BackupImportProcessings.Count > 0;
                case BackupRestoreSectionType.StartupChecks:
                    return model.BackupStartupChecks is not null && model.BackupStartupChecks.Count > 0;
                case BackupRestoreSectionType.DatabaseConnections:
                    return model.BackupDatabaseConnections is not null && model.BackupDatabaseConnections.SqlServers is not null && model.BackupDatabaseConnections.SqlServers.Count > 0;
                case BackupRestoreSectionType.RoundingSchemes:
                    // V2 stores rounding schemes as global file configs in the "ROUNDING" section,
                    // matched without regard to case, so availability comes from that collection.
                    return model.BackupGlobalFileConfigs is not null &&
                           model.BackupGlobalFileConfigs.Any(x => x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase));
                case BackupRestoreSectionType.Views:
                    return model.BackupViews is not null && model.BackupViews.Count > 0;
                case BackupRestoreSectionType.ApplicationSettings:
                    return model.BackupApplicationSettings is not null && model.BackupApplicationSettings.Count > 0;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds one option per section type, skipping Pricing Strategy in the loop, and subscribes
    /// each to SubPropertyChanged. It then assigns the named option properties and adds the Pricing
    /// Strategy parent last.
    /// </summary>
    private List<BackupRestoreOptionViewModel> GetBackupOptionsFromModelV2(BackupDataModelV2 model)
    {
        var result = new List<BackupRestoreOptionViewModel>();
        // Enum.GetValues includes every section type, including tree-only ones. A type with no
        // specific case in ItemSettings gets the "Unknown" fallback settings.
        foreach (BackupRestoreSectionType section in Enum.GetValues(typeof(BackupRestoreSectionType)))
        {
            // The parent is skipped here because its availability depends on the three children,
            // which must exist first.
            if (section == BackupRestoreSectionType.PricingStrategy) continue;

            var itemSetting = ItemSettings(section);
            var option = DI.Get<BackupRestoreOptionViewModel>();
            option.Initialize(section, itemSetting.Item1, itemSetting.Item2,
                              itemSetting.Item3, itemSetting.Item4, AvailableInModelV2(model, section));
            option.PropertyChanged += SubPropertyChanged;
            result.Add(option);
        }

        // These three must be assigned before the IsEnabled test below, since the parent's
        // availability is derived from them.
        StrategySteps = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.StrategySteps);
        CustomGroups = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.CustomGroups);
        SkuLevelExceptions = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.SkuLevelExceptions);

        var pricingStrategyItemSetting = ItemSettings(BackupRestoreSectionType.PricingStrategy);
        var pricingStrategy = false;
        // The parent is available when any child is enabled. For example, a file with SKU
        // exceptions but no steps or groups still enables Pricing Strategy.
        if (StrategySteps?.IsEnabled == true ||
           CustomGroups?.IsEnabled == true ||
           SkuLevelExceptions?.IsEnabled == true)
        {
            pricingStrategy = true;
        }

        var PricingStrategyOption = DI.Get<BackupRestoreOptionViewModel>();
        PricingStrategyOption.Initialize(BackupRestoreSectionType.PricingStrategy, pricingStrategyItemSetting.Item1,
                                         pricingStrategyItemSetting.Item2, pricingStrategyItemSetting.Item3,
                                         pricingStrategyItemSetting.Item4, pricingStrategy);
        PricingStrategyOption.PropertyChanged += SubPropertyChanged;
        // The parent is appended after the loop, so it is always the last entry in the list.
        result.Add(PricingStrategyOption);
        PricingStrategy = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.PricingStrategy);
        GlobalFileConfigs = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.GlobalFileConfigs);
        StoreGroups = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.StoreGroups);
        ImportProcessing = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.ImportProcessing);
        StartupChecks = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.StartupChecks);
        DatabaseConnections = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.DatabaseConnections);
        RoundingSchemes = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.RoundingSchemes);
        Views = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.Views);
        ApplicationSettingsOption = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.ApplicationSettings);

        return result;
    }

    /// <summary>
    /// Same construction as the V2 builder, but availability comes from the V1 checks. A null model
    /// makes every option available.
    /// </summary>
    private List<BackupRestoreOptionViewModel> GetBackupOptionsFromModel(BackupDataModel? model)
    {
        var result = new List<BackupRestoreOptionViewModel>();
        foreach (BackupRestoreSectionType section in Enum.GetValues(typeof(BackupRestoreSectionType)))
        {
            // As in the V2 builder, the parent is built after its children so its availability can
            // be derived from them.
            if (section == BackupRestoreSectionType.PricingStrategy) continue;

            var itemSetting = ItemSettings(section);
            var option = DI.Get<BackupRestoreOptionViewModel>();
            option.Initialize(section, itemSetting.Item1, itemSetting.Item2, itemSetting.Item3, itemSetting.Item4, AvailableInModel(model, section));
            option.PropertyChanged += SubPropertyChanged;
            result.Add(option);
        }

        StrategySteps = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.StrategySteps);
        CustomGroups = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.CustomGroups);
        SkuLevelExceptions = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.SkuLevelExceptions);

        var pricingStrategyItemSetting = ItemSettings(BackupRestoreSectionType.PricingStrategy);
        var pricingStrategy = false;
        // Same parent rule as in the V2 builder: Pricing Strategy is available if any one of its
        // three children is enabled.
        if (StrategySteps?.IsEnabled == true ||
           CustomGroups?.IsEnabled == true ||
           SkuLevelExceptions?.IsEnabled == true)
        {
            pricingStrategy = true;
        }

        var PricingStrategyOption = DI.Get<BackupRestoreOptionViewModel>();
        PricingStrategyOption.Initialize(BackupRestoreSectionType.PricingStrategy, pricingStrategyItemSetting.Item1,
                                         pricingStrategyItemSetting.Item2, pricingStrategyItemSetting.Item3,
                                         pricingStrategyItemSetting.Item4, pricingStrategy);
        PricingStrategyOption.PropertyChanged += SubPropertyChanged;
        result.Add(PricingStrategyOption);
        PricingStrategy = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.PricingStrategy);
        GlobalFileConfigs = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.GlobalFileConfigs);
        StoreGroups = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.StoreGroups);
        ImportProcessing = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.ImportProcessing);
        StartupChecks = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.StartupChecks);
        DatabaseConnections = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.DatabaseConnections);
        RoundingSchemes = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.RoundingSchemes);
        Views = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.Views);
        ApplicationSettingsOption = result.FirstOrDefault(x => x.SectionType == BackupRestoreSectionType.ApplicationSettings);

        return result;
    }

    /// <summary>
    /// Display name plus three flags per section. The last flag is true only for Pricing Strategy,
    /// matching its three-state note. Store Groups gets all false flags when store grouping is off.
    /// </summary>
    private Tuple<string, bool, bool, bool> ItemSettings(BackupRestoreSectionType sectionType) => sectionType switch
    {
        BackupRestoreSectionType.PricingStrategy => new Tuple<string, bool, bool, bool>("Pricing Strategy", true, true, true),  // three-state
        BackupRestoreSectionType.StrategySteps => new Tuple<string, bool, bool, bool>("Strategy Steps", true, true, false),
        BackupRestoreSectionType.CustomGroups => new Tuple<string, bool, bool, bool>("Custom Groups & Group Skus", true, true, false),
        BackupRestoreSectionType.SkuLevelExceptions => new Tuple<string, bool, bool, bool>("Sku Level Exceptions", true, true, false),
        BackupRestoreSectionType.GlobalFileConfigs => new Tuple<string, bool, bool, bool>("Global File Configs", true, true, false),
        BackupRestoreSectionType.ApplicationSettings => new Tuple<string, bool, bool, bool>("Database Settings", true, true, false),
        BackupRestoreSectionType.StoreGroups => UseStoreGrouping ? new Tuple<string, bool, bool, bool>("Store Groups", true, true, false) : new Tuple<string, bool, bool, bool>("Store Groups", false, false, false),
        BackupRestoreSectionType.ImportProcessing => new Tuple<string, bool, bool, bool>("Import Processing Data", false, false, false),
        BackupRestoreSectionType.StartupChecks => new Tuple<string, bool, bool, bool>("Startup Settings", false, false, false),
        BackupRestoreSectionType.DatabaseConnections => new Tuple<string, bool, bool, bool>("Database Connection Info", false, false, false),
        BackupRestoreSectionType.RoundingSchemes => new Tuple<string, bool, bool, bool>("Rounding Schemes", true, true, false),
        BackupRestoreSectionType.Views => new Tuple<string, bool, bool, bool>("Selection Box and Column Views", true, true, false),
        _ => new Tuple<string, bool, bool, bool>("Unknown", true, false, false)
    };

    /// <summary>
    /// A section counts only when its option exists, is visible and is checked true. An
    /// indeterminate (null) or unchecked state gives false.
    /// </summary>
    private bool Process(BackupRestoreOptionViewModel? option)
    {
        if (option == null || !option.IsVisible) return false;

        if (option.IsChecked is not null)
        {
            if (option.IsChecked.Value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets one legacy option's check state without triggering SubPropertyChanged. A missing option
    /// is ignored.
    /// </summary>
    private void SetModelSelected(BackupRestoreSectionType sectionType, bool? value)
    {
        var vm = backupOptions?.FirstOrDefault(x => x.SectionType == sectionType);
        if (vm == null) return;

        // The flag is set around the assignment so the resulting PropertyChanged event is dropped
        // instead of re-entering the sync logic.
        IgnoreRaisePropertyChanged = true;

        // Only a three-state option can take null. For other options, null or false both become
        // unchecked.
        if (vm.IsThreeState)
        {
            vm.IsChecked = value;
        }
        else if (value == true)
        {
            vm.IsChecked = true;
        }
        else
        {
            vm.IsChecked = false;
        }

        IgnoreRaisePropertyChanged = false;
    }

    /// <summary>
    /// Recomputes the Pricing Strategy parent from how many of its three children are selected. The
    /// sender's own IsChecked is used when the sender is a child, and Process is used for the other
    /// children.
    /// </summary>
    private void SetPricingStrategy(BackupRestoreOptionViewModel viewModel)
    {
        var checkedCount = 0;
        // When the sender is the parent, this block is skipped and only the three children are
        // counted.
        if (viewModel.SectionType != BackupRestoreSectionType.PricingStrategy)
        {
            if (viewModel.IsChecked is not null)
            {
                if (viewModel.IsChecked.Value)
                {
                    checkedCount++;
                }
            }
        }

        if (viewModel.SectionType != BackupRestoreSectionType.StrategySteps)
        {
            if (ProcessStrategySteps)
            {
                checkedCount++;
            }
        }

        if (viewModel.SectionType != BackupRestoreSectionType.CustomGroups)
        {
            if (ProcessCustomGroups)
            {
                checkedCount++;
            }
        }

        if (viewModel.SectionType != BackupRestoreSectionType.SkuLevelExceptions)
        {
            if (ProcessSkuLevelExceptions)
            {
                checkedCount++;
            }
        }

        // 0 selected unchecks the parent, 3 checks it, and 1 or 2 make it indeterminate. For
        // example, steps and groups checked with exceptions unchecked gives a count of 2, so the
        // parent becomes null.
        if (checkedCount == 0)
        {
            if (viewModel.SectionType == BackupRestoreSectionType.PricingStrategy)
            {
                // When the parent itself sent the event, its state is forced through
                // EnsureCheckState instead of SetModelSelected, still under the guard.
                IgnoreRaisePropertyChanged = true;
                viewModel.EnsureCheckState(false);
                IgnoreRaisePropertyChanged = false;
            }
            else
            {
                SetModelSelected(BackupRestoreSectionType.PricingStrategy, false);
            }
        }
        else if (checkedCount >= 3)
        {
            SetModelSelected(BackupRestoreSectionType.PricingStrategy, true);
        }
        else
        {
            SetModelSelected(BackupRestoreSectionType.PricingStrategy, null);
        }
    }

    /// <summary>
    /// Handler for every legacy option. It reacts to any property change, not only IsChecked,
    /// unless the guard flag is set.
    /// </summary>
    private void SubPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (IgnoreRaisePropertyChanged) return;

        if (sender is BackupRestoreOptionViewModel viewModel)
        {
            switch (viewModel.SectionType)
            {
                case BackupRestoreSectionType.PricingStrategy:
                    // Checking the parent checks all three children. An unchecked or indeterminate
                    // parent clears all three.
                    if (viewModel.IsChecked == true)
                    {
                        SetModelSelected(BackupRestoreSectionType.StrategySteps, true);
                        SetModelSelected(BackupRestoreSectionType.CustomGroups, true);
                        SetModelSelected(BackupRestoreSectionType.SkuLevelExceptions, true);
                    }
                    else
                    {
                        SetModelSelected(BackupRestoreSectionType.StrategySteps, false);
                        SetModelSelected(BackupRestoreSectionType.CustomGroups, false);
                        SetModelSelected(BackupRestoreSectionType.SkuLevelExceptions, false);
                    }

                    // The parent is then re-derived from the children it just set. Children hidden
                    // from Process count as unselected, so the parent can end up unchecked even
                    // after being checked.
                    SetPricingStrategy(viewModel);
                    RaisePropertiesChanged(new[] { nameof(PricingStrategy), nameof(ProcessStrategySteps), nameof(ProcessSkuLevelExceptions), nameof(ProcessCustomGroups) });
                    break;

                // A change to any child recomputes the parent's state and notifies bindings of the
                // PricingStrategy option.
                case BackupRestoreSectionType.StrategySteps:
                case BackupRestoreSectionType.CustomGroups:
                case BackupRestoreSectionType.SkuLevelExceptions:
                    SetPricingStrategy(viewModel);
                    RaisePropertyChanged(nameof(PricingStrategy));
                    break;
            }

            // Raised after every handled option event, so the dialog's action state follows each
            // change in the legacy layout.
            RaisePropertyChanged(nameof(HasSomethingSelected));
        }
    }
}
