using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.ViewModels;
using DevExpress.Mvvm;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Helper.Views;

public class ViewManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Initializes a new instance of the view manager view model.
    /// </summary>
    /// <param name="logger">Logger for diagnostic output during view manager operations (initialization, view loading, fallback resolution, persistence).</param>
    /// <param name="globalFileConfigService">Service responsible for loading, persisting, and deleting global file-config entries (column views and selection-box views).</param>
    /// <param name="columnViewFactory">Factory delegate used by the view manager to obtain the built-in column views.</param>
    /// <param name="fieldSettingsService">Service that resolves field-name mappings and custom mappings used to present display names in selection and column views.</param>
    /// <param name="applicationSettingsService">Service that exposes persisted UI settings (for example, last-active view names and view-specific persisted state).</param>
    public ViewManagerViewModel(ILogger<ViewManagerViewModel> logger, IGlobalFileConfigService globalFileConfigService, ColumnViewFactoryDelegate columnViewFactory, IFieldSettingsService fieldSettingsService, ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;
        this.fieldSettingsService = fieldSettingsService;
        this.columnViewFactory = columnViewFactory;
        this.globalFileConfigService = globalFileConfigService;

        // Column views are built eagerly here, so the vendor and POS settings must already be
        // readable when this object is constructed. Selection box views stay lazy until first
        // access.
        ColumnViews = GetColumnViews();
    }

    /// <summary>
    /// Event raised when the active column view name changes.
    /// </summary>
    public event EventHandler<string>? OnActiveColumnViewName_Changed;

    /// <summary>
    /// Event raised when the active selection box view name changes.
    /// </summary>
    public event EventHandler<string>? OnActiveSelectionBoxViewName_Changed;

    /// <summary>
    /// Gets whether the saved selection box views failed to load while the active view is not one of the defaults.
    /// </summary>
    public bool SavedViewsLoadFailed { get; private set; }

    /// <summary>
    /// Name of the view currently managed as the "active column view" for override/placement operations.
    /// Delegates reads and writes to the backing <see cref="ApplicationSettingsService.ActiveColumnViewName"/> setting
    /// so that the active view name survives app restarts. When no saved view name exists, this getter falls back
    /// to the default column view name. The setter raises <see cref="OnActiveColumnViewName_Changed"/>.
    /// </summary>
    public virtual string ActiveColumnViewName
    {
        get
        {
            if (string.IsNullOrEmpty(activeColumnViewName))
            {
                var savedValue = applicationSettingsService.ActiveColumnViewName;
                if (!string.IsNullOrEmpty(savedValue))
                {
                    activeColumnViewName = savedValue;
                }
                else
                {
                    // The transient default is returned without being cached, so a read after
                    // settings load still picks up the saved name.
                    if (!applicationSettingsService.IsInitialized)
                    {
                        var transientDefault = KnownColumnView.ViewNameFromType(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW);
                        logger.LogInformation("ApplicationSettingsService not yet initialized — returning transient column view: '{ViewName}'", transientDefault);
                        return transientDefault;
                    }

                    activeColumnViewName = KnownColumnView.ViewNameFromType(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW);
                    logger.LogInformation("No saved ActiveColumnViewName, using default: '{ViewName}'", activeColumnViewName);
                }
            }

            return activeColumnViewName;
        }
        set
        {
            activeColumnViewName = value;
            applicationSettingsService.ActiveColumnViewName = activeColumnViewName;
            OnActiveColumnViewName_Changed?.Invoke(this, activeColumnViewName);
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Name of the view currently managed as the "active selection box view" for how rows are displayed.
    /// Delegates reads and writes to <see cref="ApplicationSettingsService.ActiveSelectionBoxViewName"/> so the
    /// selection box view name survives app restarts. When no saved name exists, this getter applies a
    /// comprehensive fallback (custom views → vendor defaults → any default → first available → hardcoded MM default),
    /// validates the effective name against the cached view list, and refreshes the cached view list if empty.
    /// Also raises <see cref="OnActiveSelectionBoxViewName_Changed"/> when the name changes.
    /// </summary>
    public virtual string ActiveSelectionBoxViewName
    {
        get
        {
            if (string.IsNullOrEmpty(activeSelectionBoxViewName))
            {
                var savedValue = applicationSettingsService.ActiveSelectionBoxViewName;

                if (!string.IsNullOrEmpty(savedValue))
                {
                    activeSelectionBoxViewName = savedValue;

                    // The fallback is written only into the backing field, never into settings.
                    // The saved name survives and is tried again next session.
                    if (!ValidateAndFixActiveSelectionBoxViewName(ref activeSelectionBoxViewName))
                    {
                        logger.LogWarning("ActiveSelectionBoxViewName '{OriginalName}' not found in views, using fallback: '{FallbackName}' (not persisted)",
                            savedValue, activeSelectionBoxViewName);
                    }
                }
                else
                {
                    if (!applicationSettingsService.IsInitialized)
                    {
                        var fallback = GetFallbackSelectionBoxViewName();
                        logger.LogInformation("ApplicationSettingsService not yet initialized — returning transient fallback: '{ViewName}'", fallback);
                        return fallback;
                    }

                    activeSelectionBoxViewName = GetFallbackSelectionBoxViewName();

                    if (!ValidateAndFixActiveSelectionBoxViewName(ref activeSelectionBoxViewName))
                    {
                        logger.LogInformation("No saved ActiveSelectionBoxViewName, using fallback: '{ViewName}'", activeSelectionBoxViewName);
                    }
                }
            }

            return activeSelectionBoxViewName;
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                logger.LogWarning("Attempted to set ActiveSelectionBoxViewName to null or empty - operation ignored");
                return;
            }

            // The previous name is captured before validation so that a failed save can restore
            // it.
            var originalName = activeSelectionBoxViewName;
            var viewName = value;

            if (!ValidateAndFixActiveSelectionBoxViewName(ref viewName))
            {
                logger.LogWarning("ActiveSelectionBoxViewName '{ViewName}' was not found, using fallback: '{FallbackName}'",
                    value, viewName);
                value = viewName;
            }

            activeSelectionBoxViewName = value;
            // Clearing the cached view makes the CurrentSelectionBoxView getter re-resolve it by
            // the new name.
            currentSelectionBoxView = null;

            logger.LogInformation("ActiveSelectionBoxViewName changed from '{OldName}' to '{NewName}'",
                originalName ?? "(null)", activeSelectionBoxViewName);

            try
            {
                // Settings are written before the event is raised. If the write throws, no
                // listener hears of the change. If a handler throws instead, the setting is
                // already saved while the in-memory name is rolled back.
                applicationSettingsService.ActiveSelectionBoxViewName = activeSelectionBoxViewName;
                OnActiveSelectionBoxViewName_Changed?.Invoke(this, activeSelectionBoxViewName);
                RaisePropertyChanged();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to save ActiveSelectionBoxViewName '{ViewName}' to ApplicationSettings", activeSelectionBoxViewName);

                activeSelectionBoxViewName = originalName ?? string.Empty;
                logger.LogWarning("Rolled back ActiveSelectionBoxViewName to previous value: '{PreviousValue}'", originalName);
                throw;
            }
        }
    }

    /// <summary>
    /// Gets or sets the collection of column views available in the view manager.
    /// Initializes to the vendor default views, then appends any persisted views from global file configuration
    /// that are not duplicates of the defaults. The backing list is created lazily on first access.
    /// </summary>
    public virtual List<IColumnView> ColumnViews
    {
        get
        {
            if (columnViews == null)
            {
                columnViews = GetColumnViews();
            }

            return columnViews;
        }
        set
        {
            columnViews = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the currently active column view used for displaying and configuring columns.
    /// The getter resolves the active view lazily, matching the stored name against <see cref="ColumnViews"/>
    /// case-insensitively, falling back to the first available view when no match exists. The setter adds the view
    /// to the list if it is not already there, persists it to global file configuration,
    /// and keeps <see cref="ActiveColumnViewName"/> in sync with the chosen view.
    /// </summary>
    public virtual IColumnView CurrentColumnView
    {
        get
        {
            if (currentColumnView == null && ColumnViews != null)
            {
                // Reading ActiveColumnViewName can itself cache the default name into the backing
                // field.
                var matchingView = ColumnViews.Where(x => x.ViewName.Equals(ActiveColumnViewName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (matchingView != null)
                {
                    currentColumnView = matchingView;
                }
                else if (ColumnViews.Count > 0)
                {
                    currentColumnView = ColumnViews.First();
                }
                else
                {
                    currentColumnView = null;
                }
            }

            // This returns null when no column views exist, despite the non-nullable type.
            return currentColumnView!;
        }
        set
        {
            if (value == null)
            {
                logger.LogWarning("Attempted to set CurrentColumnView to null - operation ignored");
                // PropertyChanged is raised even for the ignored null, so bound controls re-read
                // the unchanged value.
                RaisePropertyChanged();
                return;
            }

            if (ColumnViews == null)
            {
                ColumnViews = [];
            }

            currentColumnView = value;

            // Membership here is an exact, case-sensitive match, whereas the getter matches names
            // case-insensitively.
            var existingViewInList = ColumnViews.Where(x => x.ViewName == value.ViewName).FirstOrDefault();
            if (existingViewInList == null)
            {
                ColumnViews.Add(value);
            }

            // The view is persisted before the active name changes. A built-in default picked here
            // is saved too, but GetColumnViews skips it on reload because a default with that name
            // always exists.
            globalFileConfigService.SetJsonValue("VIEWMANAGER", "COLUMNVIEW", value.ViewName, value);

            RaisePropertyChanged();
            // This goes through the ActiveColumnViewName setter, so the name is persisted and
            // OnActiveColumnViewName_Changed fires after the view is stored.
            ActiveColumnViewName = value.ViewName;
        }
    }

    /// <summary>
    /// Gets or sets the currently active selection box view that controls how rows are shown when selecting items.
    /// The getter resolves the active view lazily, matching the stored name against <see cref="SelectionBoxViews"/>
    /// case-insensitively and falling back through the known defaults when no match exists. The setter adds the view
    /// to the list if missing, persists it to global file configuration, and keeps
    /// <see cref="ActiveSelectionBoxViewName"/> in sync with the chosen view.
    /// </summary>
    public virtual SelectionBoxView CurrentSelectionBoxView
    {
        get
        {
            if (currentSelectionBoxView == null && SelectionBoxViews != null)
            {
                var matchingView = SelectionBoxViews.FirstOrDefault(x => x.ViewName.Equals(ActiveSelectionBoxViewName, StringComparison.OrdinalIgnoreCase));
                if (matchingView != null)
                {
                    currentSelectionBoxView = matchingView;
                }
                else if (SelectionBoxViews.Count > 0)
                {
                    logger.LogWarning("Active selection box view '{ViewName}' not found, applying fallback mechanism", ActiveSelectionBoxViewName);

                    var fallbackViewName = GetFallbackSelectionBoxViewName();
                    currentSelectionBoxView = SelectionBoxViews.FirstOrDefault(x => x.ViewName.Equals(fallbackViewName, StringComparison.OrdinalIgnoreCase))
                                            ?? SelectionBoxViews.First();

                    logger.LogInformation("Using fallback selection box view: '{ViewName}'", currentSelectionBoxView.ViewName);
                    // Only the backing field is updated, so the fallback is neither persisted nor
                    // announced through OnActiveSelectionBoxViewName_Changed.
                    activeSelectionBoxViewName = currentSelectionBoxView.ViewName;
                }
                else
                {
                    currentSelectionBoxView = null;
                    logger.LogError("NO SELECTION BOX VIEWS available - this should not happen");
                }
            }

            return currentSelectionBoxView!;
        }
        set
        {
            if (SelectionBoxViews == null)
            {
                SelectionBoxViews = [];
            }

            if (value != null)
            {
                currentSelectionBoxView = value;

                var existingViewInList = SelectionBoxViews.FirstOrDefault(x => x.ViewName.Equals(value.ViewName, StringComparison.OrdinalIgnoreCase));
                if (existingViewInList == null)
                {
                    logger.LogInformation("View '{ViewName}' not in list, adding it", value.ViewName);
                    SelectionBoxViews.Add(value);
                }

                try
                {
                    // Only custom views are saved. A failed save is logged and swallowed. The
                    // active name below still switches to this view.
                    if (!value.IsDefault)
                    {
                        globalFileConfigService.SetJsonValue("VIEWMANAGER", "SELECTIONBOXVIEW", value.ViewName, value);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to save selection box view '{ViewName}' to configuration", value.ViewName);
                }

                // The ActiveSelectionBoxViewName setter clears currentSelectionBoxView, so the
                // next read re-resolves the view by name from SelectionBoxViews.
                ActiveSelectionBoxViewName = value.ViewName;
            }
            else
            {
                logger.LogWarning("Attempted to set CurrentSelectionBoxView to null - operation ignored");
            }

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets the default view field information across all main-table field types.
    /// The backing list is created lazily on first access.
    /// </summary>
    public List<ViewFieldDetail> DefaultViewFieldInfoList
    {
        get
        {
            if (defaultColumnInfo == null)
            {
                defaultColumnInfo = [];

                // Each enum value gets exactly one entry. The list is built once and is not
                // rebuilt by the database refresh methods.
                foreach (MainTableFieldTypeEnum type in Enum.GetValues<MainTableFieldTypeEnum>())
                {
                    defaultColumnInfo.Add(new ViewFieldDetail(type, DefaultViewTypeEnum.None, applicationSettingsService));
                }
            }

            return defaultColumnInfo;
        }
    }

    /// <summary>
    /// Gets or sets the collection of selection box views available in the view manager.
    /// Includes the default view definitions plus any persisted custom views from global file configuration.
    /// The backing list is created lazily on first access.
    /// </summary>
    public virtual List<SelectionBoxView> SelectionBoxViews
    {
        get
        {
            if (selectionBoxViews == null)
            {
                selectionBoxViews = GetSelectionBoxViews();
            }

            return selectionBoxViews;
        }
        set
        {
            selectionBoxViews = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the view templates created by users to combine specific column and selection box layouts.
    /// Holds the user-saved templates that bind a column view name to a selection-box view name; templates whose
    /// referenced views no longer exist are filtered out by <see cref="InitializeViewTemplatesAsync"/>.
    /// </summary>
    public virtual List<ViewTemplate> ViewTemplates { get; set; }

    /// <summary>
    /// Gets the default display format for a field based on its main table field type.
    /// </summary>
    public virtual string DefaultDisplayFormat(MainTableFieldTypeEnum fieldType)
    {
        var viewField = DefaultViewFieldInfoList?.Where(x => x.MainTableFieldType == fieldType).FirstOrDefault();
        return viewField?.DisplayFormat ?? string.Empty;
    }

    /// <summary>
    /// Gets whether a field should be visible by default based on its main table field type.
    /// </summary>
    public virtual bool DefaultFieldVisible(MainTableFieldTypeEnum fieldType)
    {
        var viewField = DefaultViewFieldInfoList?.Where(x => x.MainTableFieldType == fieldType).FirstOrDefault();
        return viewField?.DefaultVisible ?? false;
    }

    /// <summary>
    /// Gets the default width for a field based on its main table field type.
    /// </summary>
    public virtual double DefaultFieldWidth(MainTableFieldTypeEnum fieldType)
    {
        var viewField = DefaultViewFieldInfoList?.Where(x => x.MainTableFieldType == fieldType).FirstOrDefault();
        // 100 is the width used when a field type has no entry.
        return viewField?.DefaultWidth ?? 100;
    }

    /// <summary>
    /// Deletes a saved column view by name, removing it from global file configuration and refreshing the in-memory list.
    /// If the deleted view was the currently active view, the active view is reassigned to the first remaining view and
    /// <see cref="CurrentColumnView"/> is updated to match.
    /// </summary>
    public void DeleteColumnView(string viewName)
    {
        // The comparison is made before deletion and reload, because the reload can change which
        // name the active getter resolves.
        var isActiveView = viewName.Equals(ActiveColumnViewName, StringComparison.OrdinalIgnoreCase);

        globalFileConfigService.DeleteKey("VIEWMANAGER", "COLUMNVIEW", viewName);
        ColumnViews = GetColumnViews();

        if (ColumnViews.Count > 0)
        {
            var firstView = ColumnViews.First();
            // The CurrentColumnView setter already sets ActiveColumnViewName and re-saves this
            // view, and the branch below assigns the same name again.
            if (isActiveView)
            {
                CurrentColumnView = firstView;
                ActiveColumnViewName = firstView.ViewName;
                logger.LogInformation("Active column view was deleted. New active view: '{NewViewName}'", firstView.ViewName);
            }
            else
            {
                currentColumnView = null;
                RaisePropertyChanged(nameof(CurrentColumnView));
            }
        }
    }

    /// <summary>
    /// Deletes a saved selection box view by name, removing it from global file configuration and refreshing the in-memory list.
    /// If the deleted view was the currently active view, the active view is reassigned to the first remaining view and
    /// <see cref="CurrentSelectionBoxView"/> is updated to match. When the last view is deleted, an error is logged and no
    /// active view is set.
    /// </summary>
    public void DeleteSelectionBoxView(string viewName)
    {
        logger.LogInformation("Deleting selection box view: '{ViewName}'", viewName);
        var isActiveView = viewName.Equals(ActiveSelectionBoxViewName, StringComparison.OrdinalIgnoreCase);

        globalFileConfigService.DeleteKey("VIEWMANAGER", "SELECTIONBOXVIEW", viewName);
        SelectionBoxViews = GetSelectionBoxViews();

        if (SelectionBoxViews.Count > 0)
        {
            var firstView = SelectionBoxViews.First();
            // As with column views, the CurrentSelectionBoxView setter already switches the active
            // name to the first view.
            if (isActiveView)
            {
                CurrentSelectionBoxView = firstView;
                ActiveSelectionBoxViewName = firstView.ViewName;
                logger.LogInformation("Active selection box view was deleted. New active view: '{NewViewName}'", firstView.ViewName);
            }
            else
            {
                currentSelectionBoxView = null;
                RaisePropertyChanged(nameof(CurrentSelectionBoxView));
            }
        }
        else
        {
            logger.LogError("No selection box views remaining after deletion!");
        }
    }

    /// <summary>
    /// Gets the selectable price levels that can be shown or used for the selection box based on the current active
    /// column view. Iterates the active column view's columns and considers only level-style columns,
    /// adding a <see cref="CompListItem"/> for each of them. The display text is resolved through
    /// <see cref="IFieldSettingsService"/>; when no mapping exists, the trimmed field name is used.
    /// </summary>
    public List<CompListItem> GetSelectionBoxPriceLevels()
    {
        var priceLevels = new List<CompListItem>();

        // Reading CurrentColumnView may lazily resolve and cache a view.
        var currentView = CurrentColumnView;
        if (currentView == null)
        {
            return priceLevels;
        }

        var viewColumns = currentView.Columns;
        if (viewColumns == null)
        {
            return priceLevels;
        }

        foreach (var col in viewColumns)
        {
            switch (col.MainTableFieldType)
            {
                case MainTableFieldTypeEnum.Desc:
                case MainTableFieldTypeEnum.LongDesc:
                case MainTableFieldTypeEnum.Level0:
                case MainTableFieldTypeEnum.Level1:
                case MainTableFieldTypeEnum.Last:
                case MainTableFieldTypeEnum.Price:
                case MainTableFieldTypeEnum.LastPrice:
                case MainTableFieldTypeEnum.LastAdjCost:
                case MainTableFieldTypeEnum.AdjCost:
                case MainTableFieldTypeEnum.NewCost1:
                case MainTableFieldTypeEnum.GM1:
                case MainTableFieldTypeEnum.PSRulePrice:
                case MainTableFieldTypeEnum.NewPrice:
                case MainTableFieldTypeEnum.NewPrice1:
                case MainTableFieldTypeEnum.NewPrice2:
                case MainTableFieldTypeEnum.SuggestedRetail:
                case MainTableFieldTypeEnum.ListPrice:
                case MainTableFieldTypeEnum.Level2:
                case MainTableFieldTypeEnum.Level3:
                case MainTableFieldTypeEnum.Level4:
                case MainTableFieldTypeEnum.Level5:
                case MainTableFieldTypeEnum.Level6:
                case MainTableFieldTypeEnum.CompPrice1:
                case MainTableFieldTypeEnum.CompPrice2:
                case MainTableFieldTypeEnum.PromoPrice:
                    // Field names are trimmed only for output. The mapping lookup uses the
                    // untrimmed name.
                    var nameMapping = fieldSettingsService.NameMapping(col.FieldName);
                    if (nameMapping != null)
                    {
                        priceLevels.Add(new CompListItem { FieldName = col.FieldName.Trim(), Text = nameMapping.DisplayText.Trim() });
                    }
                    else
                    {
                        priceLevels.Add(new CompListItem { FieldName = col.FieldName.Trim(), Text = col.FieldName.Trim() });
                    }
                    break;
            }
        }

        return priceLevels;
    }

    /// <summary>
    /// Adds a new field name mapping to the persisted list used to customize displayed field text.
    /// </summary>
    public FieldNameMapping? AddCustomFieldNameMapping(FieldNameMapping fieldNameMapping)
    {
        return fieldSettingsService.AddCustomFieldNameMapping(fieldNameMapping);
    }

    /// <summary>
    /// Applies column layout changes (sort order, width values) to the current column view and persists
    /// the updated view under its view name. Each <see cref="ColumnChangeModel"/> resolves its target column first
    /// by name lookup, then by enum parsing fallback; missing columns are silently skipped. The
    /// view's columns are re-sorted by visible index (1-based, so a sort-order value of 0 maps to index 1) after
    /// applying the changes.
    /// </summary>
    /// <param name="list">The column changes to apply.</param>
    /// <returns>True if the update succeeded; otherwise, false.</returns>
    public bool SaveColumnViewChanges(List<ColumnChangeModel> list)
    {
        var currentView = CurrentColumnView;

        if (currentView != null)
        {
            foreach (var col in list)
            {
                var viewColumns = currentView.Columns;

                // The exact field name is tried first. Only then is the name parsed as a field
                // type, so a change keyed by an enum name still finds a column whose field name
                // differs.
                var columnInViewColumns = viewColumns.FirstOrDefault(x => x.FieldName == col.FieldName);

                if (columnInViewColumns == null && Enum.TryParse<MainTableFieldTypeEnum>(col.FieldName, out var fieldType))
                {
                    columnInViewColumns = viewColumns.FirstOrDefault(x => x.MainTableFieldType == fieldType);
                }

                if (columnInViewColumns != null)
                {
                    switch (col.ChangeType)
                    {
                        case LayoutChangedType.SortOrderChanged:
                            // Sort order is zero-based but VisibleIndex is one-based. For example,
                            // a value of 0 becomes 1 and 3 becomes 4. Convert.ToInt32 rounds to
                            // the nearest even integer on a tie, so 2.5 becomes 4 (3.5 rounded to
                            // even).
                            columnInViewColumns.VisibleIndex = Convert.ToInt32(col.Value + 1);
                            break;
                        case LayoutChangedType.WidthChanged:
                            columnInViewColumns.ColumnWidth = col.Value;
                            break;
                    }
                }
            }

            // OrderBy is stable, so columns sharing a VisibleIndex keep their previous relative
            // order.
            currentView.Columns = [.. currentView.Columns.OrderBy(x => x.VisibleIndex)];

            return globalFileConfigService.SetJsonValue("VIEWMANAGER", "COLUMNVIEW", currentView.ViewName, currentView);
        }

        return false;
    }

    /// <summary>
    /// Builds the master list of available column views by combining the built-in defaults with persisted views
    /// from global file configuration. Always includes <see cref="DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW"/>,
    /// then appends vendor-specific defaults: VelleRex gets its two SYBEFEN views, Doit-Mercury/MCI gets the DOIT view
    /// (plus the DOIT-Minimal view when the POS system is None), and any saved view that does not match an existing
    /// default is added. The result is sorted by view name. On error, an empty list is returned.
    /// </summary>
    List<IColumnView> GetColumnViews()
    {
        try
        {
            // The AlveTro default is always present. TruServ has no column default here, so
            // the TruServ template below survives only if a saved column view carries its column
            // view name.
            var views = new List<IColumnView> { columnViewFactory(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW) };

            switch (applicationSettingsService.PrimaryVendorType)
            {
                case VendorTypeEnum.VelleRex:
                    views.Add(columnViewFactory(DefaultViewTypeEnum.AlveTro_SYBEFEN_FIELDNAMESVIEW));
                    views.Add(columnViewFactory(DefaultViewTypeEnum.AlveTro_SYBEFEN_NOPOS_FIELDNAMESVIEW));
                    break;
                case VendorTypeEnum.Doit_Mercury:
                case VendorTypeEnum.Doit_MCI:
                    views.Add(columnViewFactory(DefaultViewTypeEnum.AlveTro_DOIT_FIELDNAMESVIEW));
                    if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.None)
                    {
                        var viewDoitNopos = columnViewFactory(DefaultViewTypeEnum.AlveTro_DOIT_NOPOS_FIELDNAMESVIEW);
                        views.Add(viewDoitNopos);
                    }
                    break;
            }

            // get the global default view config list
            var dbViews = globalFileConfigService.GetGlobalFileConfigItemListPlusJsonCritical<ColumnView>("VIEWMANAGER", "COLUMNVIEW").Select(r => r.Value).ToList();
            foreach (var dbview in dbViews)
            {
                // Saved views are flagged non-default so later default-only lookups, such as the
                // name-conflict check, treat them as custom.
                dbview.IsDefault = false;
                dbview.Columns = [.. dbview.Columns.OrderBy(x => x.VisibleIndex)];

                // A saved column view whose name matches a default is dropped for this load,
                // unlike selection box views, which are renamed and kept.
                if (views.Where(x => x.ViewName.Equals(dbview.ViewName, StringComparison.OrdinalIgnoreCase) && x.IsDefault).FirstOrDefault() == null)
                {
                    views.Add(dbview);
                }
            }

            // The default string comparer sorts names. The first entry after sorting is the one
            // delete and refresh fall back to.
            return [.. views.OrderBy(x => x.ViewName)];
        }
        catch (Exception)
        {
        }

        return [];
    }

    /// <summary>
    /// Builds the master list of available selection box views by combining the built-in defaults with persisted
    /// views from global file configuration. Always includes the default view;
    /// then appends vendor-specific defaults: Sybefen gets SYBEFEN, DOIT gets DOIT (plus DOIT-Minimal when POS is None).
    /// BisTrack injects standard PO Number/Import File fields into default views.
    /// Persisted views whose names would collide with a default are renamed with a " (Custom)" suffix and re-saved,
    /// while any persisted view that contains the legacy PSRuleHistory field gets it removed from its tabs and re-saved.
    /// The final list is name-sorted. On error, an empty list is returned.
    /// </summary>
    List<SelectionBoxView> GetSelectionBoxViews()
    {
        try
        {
            logger.LogInformation("Starting GetSelectionBoxViews - Loading selection box views");

            var views = new List<SelectionBoxView>(1) { KnowSelectionBoxViews.Load(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW) };
            logger.LogDebug("Loaded default MM selection box view");

            switch (applicationSettingsService.PrimaryVendorType)
            {
                case VendorTypeEnum.VelleRex:
                    views.Add(KnowSelectionBoxViews.Load(DefaultViewTypeEnum.AlveTro_SYBEFEN_FIELDNAMESVIEW));
                    logger.LogDebug("Added VelleRex selection box view");
                    break;
                case VendorTypeEnum.Doit_Mercury:
                case VendorTypeEnum.Doit_MCI:
                    views.Add(KnowSelectionBoxViews.Load(DefaultViewTypeEnum.AlveTro_DOIT_FIELDNAMESVIEW));
                    logger.LogDebug("Added TorlaTec selection box view");
                    if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.None)
                    {
                        views.Add(KnowSelectionBoxViews.Load(DefaultViewTypeEnum.AlveTro_DOIT_NOPOS_FIELDNAMESVIEW));
                        logger.LogDebug("Added TorlaTec NoPos selection box view");
                    }
                    break;
                default:
                    logger.LogDebug("Using default views for vendor type: {VendorType}", applicationSettingsService.PrimaryVendorType);
                    break;
            }


            var additionalFieldsForBisTrack = new (string FieldName, string Label)[]
            {
                ("User1", "PO Number"),
                ("User2", "Import File")
            };

            // Only the built-in views are extended, because saved views are appended after this
            // loop.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack)
            {
                foreach (var selectionBoxView in views)
                {
                    foreach (var (field, label) in additionalFieldsForBisTrack)
                    {
                        // The check is case-insensitive, so a field already present in any tab
                        // under any casing is not added twice.
                        if (selectionBoxView.Tabs.Any(t => t.Fields.Contains(field, StringComparer.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        // The field goes to the tab with the lowest VisibleIndex. A view with no
                        // tabs is left unchanged.
                        var targetTab = selectionBoxView.Tabs.OrderBy(t => t.VisibleIndex).FirstOrDefault();
                        if (targetTab == null)
                        {
                            continue;
                        }

                        targetTab.AddSelectionBoxTabField(new MainTableField(field));
                        logger.LogDebug("BisTrack: added the {Label} field to default selection box view '{ViewName}' (tab '{Tab}')",
                            label, selectionBoxView.ViewName, targetTab.TabName);
                    }
                }
            }

            logger.LogDebug("Loading saved selection box views from GlobalFileConfig (critical path)");
            var savedViews = globalFileConfigService.GetGlobalFileConfigItemListPlusJsonCritical<SelectionBoxView>("VIEWMANAGER", "SELECTIONBOXVIEW").Select(r => r.Value).ToList();

            // Detect failed DB load and flag it for UI warning
            if (savedViews.Count == 0)
            {
                var activeViewName = applicationSettingsService.ActiveSelectionBoxViewName;
                if (!string.IsNullOrEmpty(activeViewName) &&
                    !views.Any(v => v.ViewName.Equals(activeViewName, StringComparison.OrdinalIgnoreCase)))
                {
                    SavedViewsLoadFailed = true;
                    logger.LogError("CRITICAL: Saved selection box views failed to load after retries. Active view '{ActiveViewName}' is not in default views — user will see fallback view", activeViewName);
                }
            }
            else
            {
                SavedViewsLoadFailed = false;
            }

            logger.LogDebug("Found {SavedViewCount} saved selection box views in database", savedViews.Count);

            foreach (var selectionBoxView in savedViews)
            {
                logger.LogDebug("Processing saved view: {ViewName}, IsDefault: {IsDefault}, TabCount: {TabCount}",
                    selectionBoxView.ViewName, selectionBoxView.IsDefault, selectionBoxView.Tabs?.Count ?? 0);

                selectionBoxView.IsDefault = false;

                var existingDefaultView = views.Where(x => x.ViewName.Equals(selectionBoxView.ViewName, StringComparison.OrdinalIgnoreCase) && x.IsDefault).FirstOrDefault();

                if (existingDefaultView == null)
                {
                    logger.LogDebug("View '{ViewName}' does not conflict with default views, checking for PSRuleHistory field", selectionBoxView.ViewName);

                    // This field match is case-sensitive, unlike the BisTrack check above.
                    if ((selectionBoxView.Tabs ?? new List<SelectionBoxTab>()).Any(t => t.Fields.Contains("PSRuleHistory")))
                    {
                        logger.LogWarning("View '{ViewName}' contains PSRuleHistory field - removing it from tabs", selectionBoxView.ViewName);

                        foreach (var tab in (selectionBoxView.Tabs ?? new List<SelectionBoxTab>()).Where(t => t.Fields.Contains("PSRuleHistory")).ToList())
                        {
                            var originalCount = tab.Fields.Count;
                            tab.Fields = [.. tab.Fields.Where(x => x != "PSRuleHistory")];
                            logger.LogDebug("Removed PSRuleHistory from tab '{TabName}' in view '{ViewName}' (Fields before: {Before}, after: {After})",
                                tab.TabName, selectionBoxView.ViewName, originalCount, tab.Fields.Count);
                        }

                        // The cleaned view is saved back, so the removal happens once rather than
                        // on every load.
                        globalFileConfigService.SetJsonValue("VIEWMANAGER", "SELECTIONBOXVIEW", selectionBoxView.ViewName, selectionBoxView);
                        logger.LogDebug("Updated view '{ViewName}' in database after removing PSRuleHistory", selectionBoxView.ViewName);
                    }

                    views.Add(selectionBoxView);
                    logger.LogDebug("Successfully added view '{ViewName}' to selection box views list", selectionBoxView.ViewName);
                }
                else
                {
                    // Example: a saved "AlveTro" collides with the default and becomes
                    // "AlveTro (Custom)". The old key is deleted first. An existing entry
                    // with the new name is overwritten. An active name still pointing at the old
                    // name no longer matches and goes through the fallback.
                    var originalName = selectionBoxView.ViewName;
                    var renamedView = originalName + " (Custom)";
                    globalFileConfigService.DeleteKey("VIEWMANAGER", "SELECTIONBOXVIEW", originalName);
                    selectionBoxView.ViewName = renamedView;
                    globalFileConfigService.SetJsonValue("VIEWMANAGER", "SELECTIONBOXVIEW", renamedView, selectionBoxView);
                    views.Add(selectionBoxView);
                    logger.LogInformation("Renamed saved view '{OriginalName}' to '{RenamedName}' to avoid conflict with default view", originalName, renamedView);
                }
            }

            var result = views.OrderBy(x => x.ViewName).ToList();
            logger.LogInformation("GetSelectionBoxViews completed successfully. Total views loaded: {TotalCount} (Default: {DefaultCount}, Saved: {SavedCount})",
                result.Count,
                result.Count(v => v.IsDefault),
                result.Count(v => !v.IsDefault));

            return result.ToList();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in GetSelectionBoxViews - returning empty list");
        }

        return [];
    }

    /// <summary>
    /// Loads persisted view templates from global file configuration and filters them for validity.
    /// Recommended defaults are always present (the MM default plus any vendor-specific defaults matching
    /// the configured primary vendor and POS settings); saved templates whose names conflict with a default
    /// are removed from the database and skipped. Finally, templates whose referenced column view or
    /// selection box view no longer exists in the current cache are filtered out. The final list is name-sorted
    /// and assigned to <see cref="ViewTemplates"/>. Exceptions are rethrown.
    /// </summary>
    public async Task InitializeViewTemplatesAsync()
    {
        try
        {
            // The list mirrors the selection box defaults and also adds the TruServ template.
            List<ViewTemplate> viewTemplates = new(1) {
                new(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW)
            };
            switch (applicationSettingsService.PrimaryVendorType)
            {
                case VendorTypeEnum.VelleRex:
                    viewTemplates.Add(new ViewTemplate(DefaultViewTypeEnum.AlveTro_SYBEFEN_FIELDNAMESVIEW));
                    break;
                case VendorTypeEnum.Doit_Mercury:
                case VendorTypeEnum.Doit_MCI:
                    viewTemplates.Add(new ViewTemplate(DefaultViewTypeEnum.AlveTro_DOIT_FIELDNAMESVIEW));
                    if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.None)
                    {
                        viewTemplates.Add(new ViewTemplate(DefaultViewTypeEnum.AlveTro_DOIT_NOPOS_FIELDNAMESVIEW));
                    }
                    break;
                case VendorTypeEnum.TruServ:
                    viewTemplates.Add(new ViewTemplate(DefaultViewTypeEnum.AlveTro_TRUSERV_FIELDNAMESVIEW));
                    break;
            }

            // get the global default view config list
            var dbViewTemplates = (await globalFileConfigService.GetGlobalFileConfigItemListPlusJsonAsync<ViewTemplate>("VIEWMANAGER", "VIEWTEMPLATE")).Select(r => r.Value).ToList();
            foreach (var viewTemplate in dbViewTemplates)
            {
                // Only templates flagged Default take part in this conflict check. The conflicting
                // saved copy is deleted from the database permanently.
                var existingDefaultView = viewTemplates.Where(x => x.TemplateName.Equals(viewTemplate.TemplateName, StringComparison.OrdinalIgnoreCase) && x.Default).FirstOrDefault();
                if (existingDefaultView != null)
                {
                    // remove the db version that is conflicting with a default view by name
                    globalFileConfigService.DeleteKey("VIEWMANAGER", "VIEWTEMPLATE", viewTemplate.TemplateName);
                }
                else
                {
                    viewTemplates.Add(viewTemplate);
                }
            }
            var finalInitialViewTemplates = new List<ViewTemplate>();
            foreach (var viewTemplate in viewTemplates)
            {
                // Touching ColumnViews and SelectionBoxViews here loads them lazily if needed.
                // Default templates are also dropped when their views are absent, for example when
                // no matching column view exists.
                var matchingColumnView = this.ColumnViews.Where(x => x.ViewName.Equals(viewTemplate.ColumnViewName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var matchingSelectionBoxView = SelectionBoxViews.Where(x => x.ViewName.Equals(viewTemplate.SelectionBoxViewName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (matchingColumnView != null && matchingSelectionBoxView != null)
                {
                    finalInitialViewTemplates.Add(viewTemplate);
                }
            }
            ViewTemplates = [.. finalInitialViewTemplates.OrderBy(x => x.TemplateName)];
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Inserts a new column view info into the current active column view and persists the view.
    /// </summary>
    public void InsertNewColumnViewInfo(ColumnViewInfo columnViewInfo)
    {
        var currentView = CurrentColumnView;
        if (currentView != null)
        {
            currentView.InsertNewColumnViewInfo(columnViewInfo);
            globalFileConfigService.SetJsonValue("VIEWMANAGER", "COLUMNVIEW", currentView.ViewName, currentView);
        }
    }

    /// <summary>
    /// Refreshes selection box views and tabs after database connection changes.
    /// Preserves the user's current view by ViewName and re-resolves it against the freshly loaded
    /// <see cref="SelectionBoxViews"/> list. If the previous view is missing, falls back to the first available
    /// view via <see cref="SetFirstAvailableView"/>. On any exception, attempts to recover by loading the MM
    /// fallback view; if that also fails, the second failure is logged and the original exception is rethrown.
    /// </summary>
    public async Task RefreshSelectionTabsAsync()
    {
        try
        {
            logger.LogInformation("Refreshing selection tabs after database connection change");

            // The cache must be cleared before reloading, or GetSelectionBoxViews would return the
            // previous database's views.
            globalFileConfigService.ClearJsonCache("VIEWMANAGER", "SELECTIONBOXVIEW");
            logger.LogDebug("Cleared GlobalFileConfigService cache for selection box view definitions");

            var currentViewName = currentSelectionBoxView?.ViewName;
            currentSelectionBoxView = null;
            // The backing field is read, not the property, so no fallback is computed for the old
            // database. It is then blanked so later getter reads start fresh.
            var activeViewNameFromSettings = activeSelectionBoxViewName;
            activeSelectionBoxViewName = string.Empty;

            // Assigning the property as well raises PropertyChanged for bound lists.
            selectionBoxViews = GetSelectionBoxViews();
            SelectionBoxViews = selectionBoxViews;

            if (selectionBoxViews == null || selectionBoxViews.Count == 0)
            {
                logger.LogError("GetSelectionBoxViews returned empty list - selection boxes will not load properly");
                // The one-element fallback keeps the current-view getter from resolving to null.
                selectionBoxViews = new List<SelectionBoxView>(1) { KnowSelectionBoxViews.Load(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW) };
                SelectionBoxViews = selectionBoxViews;
                logger.LogInformation("Loaded fallback MM view");
            }

            logger.LogInformation("Loaded {ViewCount} selection box views", selectionBoxViews.Count);

            // The remembered active name takes priority over the name of the cached view object.
            var viewNameToFind = !string.IsNullOrEmpty(activeViewNameFromSettings) ? activeViewNameFromSettings : currentViewName;

            if (!string.IsNullOrEmpty(viewNameToFind))
            {
                var matchingView = selectionBoxViews.FirstOrDefault(v => v.ViewName.Equals(viewNameToFind, StringComparison.OrdinalIgnoreCase));
                if (matchingView != null)
                {
                    // The setter also saves a custom view under the new database's configuration
                    // and persists the name.
                    CurrentSelectionBoxView = matchingView;
                    logger.LogInformation("Refreshed active selection box view: {ViewName}", matchingView.ViewName);
                }
                else
                {
                    logger.LogWarning("Previously active view '{ViewName}' not found in refreshed views, using fallback", viewNameToFind);
                    SetFirstAvailableView();
                }
            }
            else
            {
                logger.LogInformation("No previous active view, selecting first available");
                SetFirstAvailableView();
            }

            logger.LogInformation("Selection tabs refresh completed successfully. Active view: {ViewName}",
                currentSelectionBoxView?.ViewName ?? "(none)");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error refreshing selection tabs");

            try
            {
                currentSelectionBoxView = null;
                selectionBoxViews = new List<SelectionBoxView>(1) { KnowSelectionBoxViews.Load(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW) };
                SelectionBoxViews = selectionBoxViews;
                SetFirstAvailableView();
                logger.LogInformation("Recovered with fallback MM view after error");
            }
            catch (Exception recoveryEx)
            {
                logger.LogError(recoveryEx, "Failed to load fallback view");
            }

            // The exception is rethrown even after a successful recovery, so callers still see the
            // refresh as failed.
            throw;
        }
    }

    /// <summary>
    /// Helper method to set the first available view as active
    /// </summary>
    private void SetFirstAvailableView()
    {
        // The backing field is read so that no lazy reload is triggered.
        var firstView = selectionBoxViews?.FirstOrDefault();
        if (firstView != null)
        {
            CurrentSelectionBoxView = firstView;
            // The CurrentSelectionBoxView setter has already set this name. This assignment
            // repeats it.
            ActiveSelectionBoxViewName = firstView.ViewName;
            logger.LogInformation("Set first available view as active: {ViewName}", firstView.ViewName);
        }
        else
        {
            logger.LogError("No selection box views available to set as active");
        }
    }

    /// <summary>
    /// Refreshes column views after database connection changes.
    /// Re-resolves the active column view name against the freshly loaded <see cref="ColumnViews"/> list.
    /// If that view is missing, falls back to the first available column view.
    /// Any exceptions are logged and rethrown.
    /// </summary>
    public void RefreshColumnViews()
    {
        try
        {
            logger.LogInformation("Refreshing column views after database connection change");

            globalFileConfigService.ClearJsonCache("VIEWMANAGER", "COLUMNVIEW");
            logger.LogDebug("Cleared GlobalFileConfigService cache for column view definitions");

            // Clearing the backing field makes the getter re-read the persisted setting rather
            // than keep the old in-memory name.
            activeColumnViewName = string.Empty;
            currentColumnView = null;

            columnViews = GetColumnViews();
            ColumnViews = columnViews;

            // The persisted setting is not cleared, so the previously saved name is tried first
            // against the new database.
            var newActiveViewName = ActiveColumnViewName;

            if (!string.IsNullOrEmpty(newActiveViewName))
            {
                var matchingView = columnViews.FirstOrDefault(v => v.ViewName.Equals(newActiveViewName, StringComparison.OrdinalIgnoreCase));
                if (matchingView != null)
                {
                    // Only backing fields are set here. Unlike the selection box refresh, the view
                    // is not re-saved and the setting is not rewritten. The fallback name stays in
                    // memory only.
                    currentColumnView = matchingView;
                    logger.LogInformation("Refreshed active column view: {ViewName}", newActiveViewName);
                }
                else if (columnViews.Count > 0)
                {
                    currentColumnView = columnViews.First();
                    activeColumnViewName = currentColumnView.ViewName;
                    logger.LogInformation("Active column view '{ViewName}' not found in new database, using default: {DefaultName}",
                        newActiveViewName, currentColumnView.ViewName);
                }
            }
            else if (columnViews.Count > 0)
            {
                currentColumnView = columnViews.First();
                activeColumnViewName = currentColumnView.ViewName;
                logger.LogInformation("No active column view, using default: {ViewName}", currentColumnView.ViewName);
            }

            // Raised explicitly because the backing fields were assigned directly, bypassing the
            // setters.
            RaisePropertyChanged(nameof(ColumnViews));
            RaisePropertyChanged(nameof(CurrentColumnView));

            logger.LogInformation("Column views refresh completed successfully");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error refreshing column views");
            throw;
        }
    }

    /// <summary>
    /// Validates the active selection box view name against the currently loaded views.
    /// If the name is null/empty or does not match any known view, it is replaced with the computed fallback name
    /// (see <see cref="GetFallbackSelectionBoxViewName"/>) and the method returns false.
    /// Otherwise, it logs success and returns true.
    /// </summary>
    private bool ValidateAndFixActiveSelectionBoxViewName(ref string viewName)
    {
        if (string.IsNullOrEmpty(viewName))
        {
            logger.LogWarning("ActiveSelectionBoxViewName is null or empty");
            viewName = GetFallbackSelectionBoxViewName();
            logger.LogInformation("Applied fallback view: '{FallbackView}'", viewName);
            return false;
        }

        // A ref parameter cannot be captured by a lambda, so it is copied first.
        var viewNameToCheck = viewName;
        if (SelectionBoxViews?.Any(v => v.ViewName.Equals(viewNameToCheck, StringComparison.OrdinalIgnoreCase)) == true)
        {
            logger.LogDebug("ActiveSelectionBoxViewName '{ViewName}' validated successfully", viewName);
            return true;
        }

        logger.LogWarning("ActiveSelectionBoxViewName '{ViewName}' not found in available views: [{AvailableViews}]",
            viewName,
            string.Join(", ", SelectionBoxViews?.Select(v => v.ViewName) ?? Array.Empty<string>()));

        var fallbackViewName = GetFallbackSelectionBoxViewName();
        logger.LogInformation("Applying fallback selection box view: '{FallbackView}'", fallbackViewName);

        viewName = fallbackViewName;
        return false;
    }

    /// <summary>
    /// Determines a sensible fallback for the active selection box view name when the requested one is invalid.
    /// Priority order: (1) load defaults if the list is empty, (2) a single non-default custom view, (3) the
    /// vendor-specific default view if it exists, (4) any default view, (5) the first available view, (6) hardcoded MM default.
    /// </summary>
    private string GetFallbackSelectionBoxViewName()
    {
        logger.LogDebug("Determining fallback selection box view");

        if (SelectionBoxViews == null || SelectionBoxViews.Count == 0)
        {
            logger.LogWarning("No selection box views available, loading default views");
            // The lazy getter only loads when the list is null, so an empty list is reloaded here
            // explicitly. GetSelectionBoxViews never calls back into the fallback logic, so this
            // cannot recurse.
            selectionBoxViews = GetSelectionBoxViews();
            SelectionBoxViews = selectionBoxViews;
        }

        var customViews = SelectionBoxViews?.Where(v => !v.IsDefault).ToList();
        // A single custom view wins over every default, on the view that it is the user's own
        // layout. With two or more custom views the choice is ambiguous, so the defaults below
        // take over.
        if (customViews?.Count == 1)
        {
            logger.LogInformation("Using sole custom view as fallback: '{ViewName}'", customViews[0].ViewName);
            return customViews[0].ViewName;
        }

        var vendorDefaultView = GetVendorDefaultViewName();
        var vendorView = SelectionBoxViews?.FirstOrDefault(v => v.ViewName.Equals(vendorDefaultView, StringComparison.OrdinalIgnoreCase) && v.IsDefault);
        if (vendorView != null)
        {
            logger.LogInformation("Using vendor-specific default view as fallback: '{ViewName}'", vendorView.ViewName);
            return vendorView.ViewName;
        }

        var anyDefault = SelectionBoxViews?.FirstOrDefault(v => v.IsDefault);
        if (anyDefault != null)
        {
            logger.LogInformation("Using default view as fallback: '{ViewName}'", anyDefault.ViewName);
            return anyDefault.ViewName;
        }

        var firstView = SelectionBoxViews?.FirstOrDefault();
        if (firstView != null)
        {
            logger.LogInformation("Using first available view as fallback: '{ViewName}'", firstView.ViewName);
            return firstView.ViewName;
        }

        // This is reached only when the list is still empty after a reload. The returned name then
        // matches no loaded view.
        var hardcodedFallback = SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW);
        logger.LogWarning("No views available, using hardcoded MM default: '{ViewName}'", hardcodedFallback);
        return hardcodedFallback;
    }

    /// <summary>
    /// Gets the default view name that should be used for the current vendor
    /// </summary>
    private string GetVendorDefaultViewName()
    {
        // This must mirror the vendor and POS branches in GetSelectionBoxViews. Vendors without
        // their own selection box view, such as TruServ, map to the AlveTro default.
        return applicationSettingsService.PrimaryVendorType switch
        {
            VendorTypeEnum.VelleRex => SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.AlveTro_SYBEFEN_FIELDNAMESVIEW),
            VendorTypeEnum.Doit_Mercury or VendorTypeEnum.Doit_MCI => applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.None
                ? SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.AlveTro_DOIT_NOPOS_FIELDNAMESVIEW)
                : SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.AlveTro_DOIT_FIELDNAMESVIEW),
            _ => SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.AlveTro_FIELDNAMESVIEW)
        };
    }

    private List<IColumnView>? columnViews;
    private IColumnView? currentColumnView;
    private SelectionBoxView? currentSelectionBoxView;
    private List<ViewFieldDetail>? defaultColumnInfo;
    private List<SelectionBoxView>? selectionBoxViews;
    private string activeColumnViewName = string.Empty;
    private string activeSelectionBoxViewName = string.Empty;

    private readonly ILogger logger;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly ColumnViewFactoryDelegate columnViewFactory;
    private readonly IFieldSettingsService fieldSettingsService;
}
