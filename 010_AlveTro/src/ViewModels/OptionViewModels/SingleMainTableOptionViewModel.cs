using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Constants;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// Backs the "One table for all stores" toggle: whether the database has one
/// main table for the whole organisation or one main table per store.
/// </summary>
[POCOViewModel]
public class SingleMainTableOptionViewModel : ViewModelBase
{
    private readonly DatabaseService databaseService;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IMainTableModeService mainTableModeService;
    /// <summary>
    /// Set after the first load so later reloads refresh the current mode without overwriting a
    /// pending choice.
    /// </summary>
    private bool intentInitialized;

    public virtual bool IsAvailable { get; set; }
    public virtual string CurrentModeDescription { get; set; } = string.Empty;

    /// <summary>
    /// The mode the user intends to use.
    /// </summary>
    public virtual bool UseSingleMainTable { get; set; }

    /// <summary>
    /// The mode the database is currently in.
    /// </summary>
    public virtual bool CurrentModeIsSingleTable { get; set; }

    /// <summary>
    /// True while <see cref="UseSingleMainTable"/> differs from
    /// <see cref="CurrentModeIsSingleTable"/>.
    /// </summary>
    public virtual bool HasPendingModeChange => UseSingleMainTable != CurrentModeIsSingleTable;

    /// <summary>
    /// Raised when <see cref="UseSingleMainTable"/> changes.
    /// </summary>
    public event EventHandler? PendingModeChangeChanged;

    public SingleMainTableOptionViewModel(
        DatabaseService databaseService,
        ApplicationSettingsService applicationSettingsService,
        IMainTableModeService mainTableModeService)
    {
        this.databaseService = databaseService;
        this.applicationSettingsService = applicationSettingsService;
        this.mainTableModeService = mainTableModeService;
    }

    /// <summary>
    /// HasPendingModeChange is computed, so it needs this manual notification and the event for
    /// listeners outside bindings.
    /// </summary>
    protected void OnUseSingleMainTableChanged()
    {
        RaisePropertyChanged(nameof(HasPendingModeChange));
        PendingModeChangeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refreshes availability, the current mode and the description shown
    /// next to the toggle.
    /// </summary>
    public async Task LoadAsync()
    {
        IsAvailable = mainTableModeService.IsAvailableForCurrentPos;
        CurrentModeIsSingleTable = databaseService.UseSingleMainTable;

        string posName = SingleMainTablePolicy.SingleMainTableName(applicationSettingsService.PointOfSaleSystemType);
        if (CurrentModeIsSingleTable)
            CurrentModeDescription = $"Single main table — [{posName}], one row per SKU per store (plus one per SKU per group when store grouping is on).";
        else
        {
            // In multi-table mode, the tables a switch to single would drop are the existing
            // per-store tables, so their count is shown; when unavailable the count is 0.
            List<string> tablesBeingDropped = IsAvailable ? await mainTableModeService.GetTablesThatWouldBeDroppedAsync(true) : new List<string>();

            CurrentModeDescription = $"Multi table — {tablesBeingDropped.Count} main table{(tablesBeingDropped.Count == 1 ? string.Empty : "s")}, one per store or per store group.";
        }

        if (!intentInitialized)
        {
            UseSingleMainTable = CurrentModeIsSingleTable;
            intentInitialized = true;
        }
        // CurrentModeIsSingleTable may have changed without UseSingleMainTable, so the pending
        // flag is raised here as well.
        RaisePropertyChanged(nameof(HasPendingModeChange));
    }

    /// <summary>
    /// Puts <see cref="UseSingleMainTable"/> back to the current mode.
    /// </summary>
    public void DiscardPendingChange()
        => UseSingleMainTable = CurrentModeIsSingleTable;

    /// <summary>
    /// Main tables that would be dropped by switching to the mode chosen in
    /// <see cref="UseSingleMainTable"/>.
    /// </summary>
    public Task<List<string>> GetTablesThatWouldBeDroppedAsync()
        => mainTableModeService.GetTablesThatWouldBeDroppedAsync(UseSingleMainTable);
}
