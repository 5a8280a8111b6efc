using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.Diagnostics;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Linq;
namespace AlveTro.ViewModels;

/// <summary>
/// A selectable auto-index impact-score threshold option.
/// </summary>
public record ThresholdOption(int Value, string DisplayName)
{
    public override string ToString() => DisplayName;
}

[POCOViewModel]
public class MissingIndexRecommendationsViewModel : ViewModelBase
{
    private readonly AlveTro.Services.Diagnostics.IQueryStoreDiagnosticsService diagnosticsService;
    private readonly AlveTro.Common.Services.IApplicationSettingsService applicationSettingsService;
    private readonly ILogger<MissingIndexRecommendationsViewModel> logger;

    /// <summary>Selectable impact-score thresholds shown in the UI.</summary>
    public static readonly System.Collections.Generic.List<ThresholdOption> ThresholdOptions =
    [
        new(500, "Low (500)"),
        new(1000, "Medium (1,000)"),
        new(5000, "High (5,000)"),
    ];

    /// <summary>
    /// Gets or sets the current view model status message.
    /// </summary>
    public virtual string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the list of display column names currently selected in the main columns box.
    /// </summary>
    public System.Collections.Generic.List<string> ActiveFieldNames { get; set; } = [];

    /// <summary>
    /// Gets or sets the list of table names currently selected in the main tables filter.
    /// </summary>
    public System.Collections.Generic.List<string> MainTableNames { get; set; } = [];

    public MissingIndexRecommendationsViewModel(
        AlveTro.Services.Diagnostics.IQueryStoreDiagnosticsService diagnosticsService,
        AlveTro.Common.Services.IApplicationSettingsService applicationSettingsService,
        ILogger<MissingIndexRecommendationsViewModel> logger)
    {
        this.diagnosticsService = diagnosticsService;
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;

        Recommendations = new ObservableCollection<MissingIndexRecommendation>();
        ManagedIndexes = new ObservableCollection<ManagedIndex>();

        // Restore saved threshold
        int saved = applicationSettingsService.GetAutoIndexImpactThreshold();
        // A saved value that matches none of the options, such as one never offered in the UI,
        // falls back to the Medium option (1,000). Assigning the property here also triggers
        // OnSelectedThresholdChanged, so that fallback is written back to settings during
        // construction.
        SelectedThreshold = ThresholdOptions.FirstOrDefault(t => t.Value == saved) ?? ThresholdOptions[1];

    }

    /// <summary>
    /// Gets or sets the collection of missing index recommendations.
    /// </summary>
    public virtual ObservableCollection<MissingIndexRecommendation> Recommendations { get; set; }

    /// <summary>
    /// Gets or sets the currently selected recommendation.
    /// </summary>
    public virtual MissingIndexRecommendation? SelectedRecommendation { get; set; }

    /// <summary>
    /// Gets or sets the collection of managed indexes in the registry.
    /// </summary>
    public virtual ObservableCollection<ManagedIndex> ManagedIndexes { get; set; }

    /// <summary>
    /// Gets or sets the currently selected managed index.
    /// </summary>
    public virtual ManagedIndex? SelectedManagedIndex { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether data is currently being loaded.
    /// </summary>
    public virtual bool IsLoading { get; set; }

    /// <summary>
    /// Gets or sets the warning message for stale indexes.
    /// </summary>
    public virtual string? StaleIndexWarning { get; set; }

    /// <summary>
    /// Gets or sets the currently selected auto-index impact-score threshold.
    /// Persists the new value immediately when changed.
    /// </summary>
    public virtual ThresholdOption SelectedThreshold { get; set; }

    /// <summary>
    /// DevExpress POCO property-changed callback — persists the threshold to the application settings when it changes.
    /// </summary>
    protected void OnSelectedThresholdChanged()
    {
        // The null check guards against the POCO callback firing before a value is assigned.
        // Without it, reading Value would throw.
        if (SelectedThreshold is not null)
            applicationSettingsService.SetAutoIndexImpactThreshold(SelectedThreshold.Value);
    }

    /// <summary>
    /// Callback that rebuilds all managed indexes.
    /// </summary>
    public System.Func<System.Threading.Tasks.Task>? RebuildAllIndexesCallback { get; set; }

    /// <summary>
    /// Loads both managed registry indexes and new missing-index recommendations.
    /// </summary>
    public async System.Threading.Tasks.Task LoadRecommendationsAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Analyzing missing indexes...";
            System.Collections.Generic.List<MissingIndexRecommendation> recommendations =
                await diagnosticsService.GetDeduplicatedRecommendationsAsync();
            // Assigning a new collection, instead of clearing and refilling, relies on the virtual
            // property raising change notification so bound views rebind.
            Recommendations = new ObservableCollection<MissingIndexRecommendation>(recommendations);

            System.Collections.Generic.List<ManagedIndex> managed = await diagnosticsService.GetManagedIndexesAsync();
            ManagedIndexes = new ObservableCollection<ManagedIndex>(managed);

            // Stale detection runs after ManagedIndexes is reloaded. UpdateStatusMessage must come
            // last because it reads both refreshed collections.
            await DetectAndUpdateStaleWarningAsync();
            UpdateStatusMessage();
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "Failed to load missing index recommendations");
            StatusMessage = "Error loading recommendations. Check database connection.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Copies the CREATE INDEX statement of the selected recommendation to the clipboard.
    /// </summary>
    [Command]
    public void CopyCreateIndexStatement()
    {
        string? sql = SelectedRecommendation?.CreateIndexStatement;
        // An empty or missing statement leaves StatusMessage untouched, matching
        // CanCopyCreateIndexStatement.
        if (!string.IsNullOrEmpty(sql))
        {
            // TrySetText reports failure instead of throwing when another process holds the
            // clipboard. The status text reflects which outcome occurred.
            bool ok = ClipboardHelper.TrySetText(sql, null);
            StatusMessage = ok
                ? "CREATE INDEX statement copied to clipboard."
                : "Could not copy — the clipboard is in use by another application.";
        }
    }

    /// <summary>
    /// Determines whether the CREATE INDEX statement can be copied.
    /// </summary>
    public bool CanCopyCreateIndexStatement() => !string.IsNullOrEmpty(SelectedRecommendation?.CreateIndexStatement);

    /// <summary>
    /// Adds the selected missing index recommendation to the managed index registry.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Command]
    public async System.Threading.Tasks.Task AddToRegistryAsync()
    {
        // This guard repeats the Can-check because the command can still be invoked directly. Note
        // that the Can-check also requires a non-empty CREATE INDEX statement, which this guard
        // does not.
        if (SelectedRecommendation is null) return;

        try
        {
            // After adding, the recommendations are reloaded because the deduplicated list is
            // expected to exclude entries now in the registry. The managed list is reloaded to
            // show the new entry.
            await diagnosticsService.AddManagedIndexAsync(SelectedRecommendation);

            // Refresh both lists
            System.Collections.Generic.List<MissingIndexRecommendation> recommendations =
                await diagnosticsService.GetDeduplicatedRecommendationsAsync();
            Recommendations = new ObservableCollection<MissingIndexRecommendation>(recommendations);

            System.Collections.Generic.List<ManagedIndex> managed = await diagnosticsService.GetManagedIndexesAsync();
            ManagedIndexes = new ObservableCollection<ManagedIndex>(managed);

            UpdateStatusMessage();
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "Failed to add index to registry");
            StatusMessage = "Error adding index to registry.";
        }
    }

    /// <summary>
    /// Determines whether the selected missing index recommendation can be added to the managed index registry.
    /// </summary>
    public bool CanAddToRegistryAsync() => !string.IsNullOrEmpty(SelectedRecommendation?.CreateIndexStatement);

    /// <summary>
    /// Adds all current missing index recommendations to the managed index registry.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Command]
    public async System.Threading.Tasks.Task AddAllToRegistryAsync()
    {
        // This matches CanAddAllToRegistryAsync, but IsLoading is not rechecked here.
        if (Recommendations.Count == 0) return;

        try
        {
            IsLoading = true;
            StatusMessage = "Adding all recommendations to registry...";

            // ToList snapshots the collection before the awaited adds. The loop therefore
            // enumerates a fixed list even if Recommendations is replaced or changed while it
            // awaits.
            foreach (MissingIndexRecommendation rec in Recommendations.ToList())
            {
                await diagnosticsService.AddManagedIndexAsync(rec);
            }

            // Refresh both lists
            System.Collections.Generic.List<MissingIndexRecommendation> recommendations =
                await diagnosticsService.GetDeduplicatedRecommendationsAsync();
            Recommendations = new ObservableCollection<MissingIndexRecommendation>(recommendations);

            System.Collections.Generic.List<ManagedIndex> managed = await diagnosticsService.GetManagedIndexesAsync();
            ManagedIndexes = new ObservableCollection<ManagedIndex>(managed);

            UpdateStatusMessage();
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "Failed to add all recommendations to registry");
            StatusMessage = "Error adding recommendations to registry.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Determines whether all current missing index recommendations can be added to the managed index registry.
    /// </summary>
    public bool CanAddAllToRegistryAsync() => Recommendations?.Count > 0 && !IsLoading;

    /// <summary>
    /// Adds all recommendations to the managed registry, then opens and runs
    /// the bulk rebuild / create index window. No confirmation dialog.
    /// </summary>
    [Command]
    public async System.Threading.Tasks.Task AddAllAndRebuildAsync()
    {
        // Nothing to process — neither recommendations nor managed indexes
        if (Recommendations.Count == 0 && ManagedIndexes.Count == 0)
            return;

        // Without a callback, the whole operation is skipped, including Phase 1. Recommendations
        // are never added to the registry on their own here.
        if (RebuildAllIndexesCallback is null)
            return;

        try
        {
            IsLoading = true;

            // Phase 1: Add recommendations to registry (only if there are any)
            if (Recommendations.Count > 0)
            {
                StatusMessage = "Adding all recommendations to registry...";
                // Same snapshot as in AddAllToRegistryAsync. If one add throws, the remaining
                // recommendations are skipped, the rebuild never runs, and the lists are not
                // refreshed.
                foreach (MissingIndexRecommendation rec in Recommendations.ToList())
                {
                    await diagnosticsService.AddManagedIndexAsync(rec);
                }
            }

            // Phase 2: Execute bulk rebuild / create index SQL (runs on any ManagedIndex, regardless of new ones)
            StatusMessage = "Creating all managed indexes...";
            // The rebuild runs even when no recommendations were added, because the early return
            // above only exits when both lists are empty.
            await RebuildAllIndexesCallback();

            // Phase 3: Refresh lists from the refreshed registry state
            System.Collections.Generic.List<MissingIndexRecommendation> refreshedRecs =
                await diagnosticsService.GetDeduplicatedRecommendationsAsync();
            Recommendations = new ObservableCollection<MissingIndexRecommendation>(refreshedRecs);

            System.Collections.Generic.List<ManagedIndex> managed = await diagnosticsService.GetManagedIndexesAsync();
            ManagedIndexes = new ObservableCollection<ManagedIndex>(managed);

            StatusMessage = "All indexes added and rebuilt successfully.";
            // UpdateStatusMessage overwrites the success text set just above, so the user sees the
            // counts summary rather than the success text.
            UpdateStatusMessage();
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "Failed to add all and rebuild indexes");
            StatusMessage = "Error during add all & rebuild.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Determines whether the Add All & Rebuild operation can run.
    /// </summary>
    public bool CanAddAllAndRebuildAsync() => RebuildAllIndexesCallback is not null && !IsLoading;

    /// <summary>
    /// Removes the currently selected index from the managed registry.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Command]
    public async System.Threading.Tasks.Task RemoveFromRegistryAsync()
    {
        if (SelectedManagedIndex is null) return;

        try
        {
            // Removal is keyed by IndexName, so every registry entry sharing that name is affected
            // according to the service's rules.
            await diagnosticsService.RemoveManagedIndexAsync(SelectedManagedIndex.IndexName);

            System.Collections.Generic.List<ManagedIndex> managed = await diagnosticsService.GetManagedIndexesAsync();
            ManagedIndexes = new ObservableCollection<ManagedIndex>(managed);

            UpdateStatusMessage();
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "Failed to remove index from registry");
            StatusMessage = "Error removing index from registry.";
        }
    }

    /// <summary>
    /// Determines whether the selected managed index can be removed from the registry.
    /// </summary>
    public bool CanRemoveFromRegistryAsync() => SelectedManagedIndex is not null;

    /// <summary>
    /// Rebuilds all managed indexes in the registry using the provided callback.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Command]
    public async System.Threading.Tasks.Task RebuildAllIndexesAsync()
    {
        if (RebuildAllIndexesCallback is null) return;

        try
        {
            IsLoading = true;
            StatusMessage = "Rebuilding all managed indexes...";
            // Only ManagedIndexes is refreshed after the rebuild. Recommendations stay as
            // previously loaded.
            await RebuildAllIndexesCallback();

            // Refresh managed indexes list
            System.Collections.Generic.List<ManagedIndex> managed = await diagnosticsService.GetManagedIndexesAsync();
            ManagedIndexes = new ObservableCollection<ManagedIndex>(managed);

            StatusMessage = "All indexes rebuilt successfully.";
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "Failed to rebuild all indexes");
            StatusMessage = "Error rebuilding indexes.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Determines whether all managed indexes can be rebuilt.
    /// </summary>
    public bool CanRebuildAllIndexesAsync() => RebuildAllIndexesCallback is not null && !IsLoading;

    /// <summary>
    /// Removes stale indexes (those referencing columns no longer in filter boxes) from the registry.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    [Command]
    public async System.Threading.Tasks.Task RemoveStaleIndexesAsync()
    {
        // Stale detection needs both the column and the table selections. With either list empty
        // the command silently does nothing and sets no status text.
        if (ActiveFieldNames.Count == 0 || MainTableNames.Count == 0) return;

        try
        {
            IsLoading = true;
            StatusMessage = "Removing stale indexes...";

            int removed = await diagnosticsService.RemoveStaleIndexesAsync(ActiveFieldNames, MainTableNames);

            System.Collections.Generic.List<ManagedIndex> managed = await diagnosticsService.GetManagedIndexesAsync();
            ManagedIndexes = new ObservableCollection<ManagedIndex>(managed);
            // Re-detection after removal clears or updates the warning. This in turn disables
            // RemoveStaleIndexes once nothing stale remains.
            await DetectAndUpdateStaleWarningAsync();

            // This message is immediately replaced by UpdateStatusMessage below, so the removal
            // count is not what stays visible.
            StatusMessage = removed > 0
                ? $"Removed {removed} stale index(es) from registry."
                : "No stale indexes found.";

            UpdateStatusMessage();
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "Failed to remove stale indexes");
            StatusMessage = "Error removing stale indexes.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Determines whether stale indexes can be removed from the registry.
    /// </summary>
    public bool CanRemoveStaleIndexesAsync() => !string.IsNullOrEmpty(StaleIndexWarning) && !IsLoading;

    private async System.Threading.Tasks.Task DetectAndUpdateStaleWarningAsync()
    {
        // When either selection list is empty the warning is left unchanged, not cleared. A
        // warning from an earlier check therefore stays visible until both lists are non-empty
        // again.
        if (ActiveFieldNames.Count > 0 && MainTableNames.Count > 0)
        {
            System.Collections.Generic.List<ManagedIndex> stale = await diagnosticsService.DetectStaleIndexesAsync(
                ActiveFieldNames,
                MainTableNames);

            if (stale.Count > 0)
            {
                StaleIndexWarning = $"{stale.Count} managed index(es) reference columns no longer in selection boxes. Consider removing them.";
            }
            else
            {
                StaleIndexWarning = null;
            }
        }
    }

    private void UpdateStatusMessage()
    {
        // An example of the resulting text: "3 recommendation(s), no managed indexes in registry."
        string recCount = Recommendations.Count == 0
            ? "No new recommendations"
            : $"{Recommendations.Count} recommendation(s)";

        string regCount = ManagedIndexes.Count == 0
            ? "no managed indexes"
            : $"{ManagedIndexes.Count} managed index(es)";

        StatusMessage = $"{recCount}, {regCount} in registry.";
    }
}
