/*
 * Shows the primary vendor's shared pricing-strategy catalog with each entry's local install
 * state, matched by TemplateKey ignoring case. From the selected row the user can download, update
 * or remove a strategy. Every command shares IsLoading and StatusMessage and ends by reloading the
 * catalog in its finally block, so rows always reflect the install state after the action, even
 * after errors or early returns.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models;
using AlveTro.Common.Models.SharedStrategy;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.SharedStrategies;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// Catalog row — a shared strategy combined with its local install state.
/// TemplateKey is the stable key for install/update.
/// </summary>
public partial class SharedStrategyCatalogRow
{
    public string     TemplateKey   { get; set; } = "";
    public string     Name          { get; set; } = "";
    public string     Description   { get; set; } = "";
    public int        Version       { get; set; }
    public int        StepCount     { get; set; }
    public DateTime   LastPublishedUtc { get; set; }
    public string     LocalStrategyName { get; set; }   // null = not installed locally
    public int?       InstalledVersion { get; set; }     // version of local copy
    public bool       IsInstalled => LocalStrategyName is not null;
    /// <summary>
    /// True only for an installed copy that is older than the catalog. For example, installed 2 and
    /// catalog 3 give true, and the status reads "Installed v2 — v3 available".
    /// </summary>
    public bool       UpdateAvailable => InstalledVersion.HasValue && Version > InstalledVersion.Value;
    public string     StatusText => InstalledVersion.HasValue ? (UpdateAvailable ? $"Installed v{InstalledVersion} — v{Version} available" : $"Installed v{InstalledVersion}") : "Not installed";
}

/// <summary>
/// "Get Premade Strategies" screen — browse the vendor's global shared
/// pricing strategy catalog and download/update into the local database.
/// </summary>
[POCOViewModel]
public class SharedStrategyCatalogViewModel : ViewModelBase
{
    private ILogger<SharedStrategyCatalogViewModel> _logger;
    private IApiClientService _api;
    private ISharedStrategyInstallService _installService;
    private IApplicationSettingsService _applicationSettings;

    public SharedStrategyCatalogViewModel(
        ILogger<SharedStrategyCatalogViewModel> logger,
        IApiClientService api,
        ISharedStrategyInstallService installService,
        IApplicationSettingsService applicationSettings)
    {
        _logger = logger;
        _api = api;
        _installService = installService;
        _applicationSettings = applicationSettings;
    }

    /// <summary>
    /// Resolved on every access from the view's registered services.
    /// </summary>
    protected IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();

    public virtual ObservableCollection<SharedStrategyCatalogRow> Items { get; set; }
    public virtual SharedStrategyCatalogRow SelectedItem { get; set; }
    public virtual bool IsLoading { get; set; }
    public virtual string StatusMessage { get; set; }

    public async Task LoadAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading shared strategies...";
        try
        {
            // The installed origins are pairs keyed by local strategy name, each holding its
            // origin's TemplateKey and Version.
            var catalog = await _api.GetSharedStrategyCatalogAsync(_applicationSettings.PrimaryVendorId);
            var installed = await _installService.GetInstalledOriginsAsync();

            var rows = new List<SharedStrategyCatalogRow>();

            foreach (var item in catalog)
            {
                // The cast to a nullable pair makes FirstOrDefault return null when nothing
                // matches, rather than a default pair. If several local copies share a key, the
                // first one wins.
                var local = installed.Where(o => string.Equals(o.Value.TemplateKey, item.TemplateKey, StringComparison.OrdinalIgnoreCase)).Cast<KeyValuePair<string, SharedStrategyOrigin>?>().FirstOrDefault();   
                rows.Add(new SharedStrategyCatalogRow   
                {   
                    TemplateKey = item.TemplateKey,   
                    Name = item.Name,   
                    Description = item.Description,   
                    Version = item.Version,   
                    StepCount = item.StepCount,   
                    LastPublishedUtc = item.LastPublishedUtc,   
                    LocalStrategyName = local?.Key,    
                    InstalledVersion = local?.Value.Version  
                });
            }

            // A new collection replaces the old one, so any row the user held is no longer part of
            // Items.
            Items = new(rows);
            StatusMessage = rows.Count == 0 ? "No shared strategies are available for this vendor yet." : "";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed loading shared-strategy catalog");
            // On failure Items keeps its previous rows and only the message changes.
            StatusMessage = $"Error loading catalog: {ex.Message}";
        }
        finally { IsLoading = false; }
    }

    [Command]
    public async Task DownloadSelectedAsync()
    {
        // Captured once, because the reload in finally replaces Items and the selection may
        // change.
        var row = SelectedItem;
        if (row is null) return;

        IsLoading = true;
        StatusMessage = row.UpdateAvailable
            ? $"Updating '{row.Name}'..."
            : $"Downloading '{row.Name}'...";
        try
        {
            // Fetch the full definition
            var definition = await _api.GetSharedStrategyDefinitionAsync(row.TemplateKey);
            // A null definition ends the command, but the finally block still clears IsLoading and
            // reloads.
            if (definition is null)
            {
                MessageBoxService.ShowMessage("The strategy could not be downloaded. Check your connection and try again.", "Get Premade Strategies", MessageButton.OK, MessageIcon.Error);
                return;
            }

            Result<SharedStrategyInstallResult> result;
            // An installed row is updated in place under its local name. Otherwise the strategy is
            // installed fresh.
            if (row.IsInstalled && row.LocalStrategyName is not null)
                result = await _installService.UpdateAsync(definition, row.LocalStrategyName);
            else
            {
                result = await _installService.InstallAsync(definition);
                // Name collision with a hand-built strategy — offer a (Shared) suffix
                if (!result.IsSuccess && (result.ErrorMessage?.Contains("already exists") ?? false))
                    result = await _installService.InstallAsync(definition, $"{definition.Name} (Shared)");
            }

            if (result.IsSuccess)
            {
                var r = result.Value;
                var msg = $"'{r.LocalStrategyName}' is ready ({r.StepCount} steps).\n\n" +
                          "Shared strategies are read-only — use 'Copy Current Strategy' " +
                          "in the Strategy Manager to customize.";
                // Install warnings are appended as bullet lines below the success text.
                if (r.Warnings.Count > 0)
                    msg += "\n\nNotes:\n" + string.Join("\n", r.Warnings.Select(w => "• " + w));
                MessageBoxService.ShowMessage(msg, "Strategy Downloaded", MessageButton.OK, MessageIcon.Information);
            }
            else
            {
                MessageBoxService.ShowMessage(result.ErrorMessage, "Get Premade Strategies", MessageButton.OK, MessageIcon.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed downloading shared strategy {Key}", row.TemplateKey);
            MessageBoxService.ShowMessage($"Error downloading strategy: {ex.Message}", "Get Premade Strategies", MessageButton.OK, MessageIcon.Error);
        }
        finally
        {
            IsLoading = false;
            await LoadAsync();
        }
    }

    [Command]
    public async Task RemoveSelectedAsync()
    {
        var row = SelectedItem;
        // Only rows with a local copy can be removed. Other rows do nothing.
        if (row is null || !row.IsInstalled || row.LocalStrategyName is null) return;

        // The dialog defaults to No, and any answer other than Yes cancels before anything
        // changes.
        if (MessageBoxService.ShowMessage($"Remove '{row.LocalStrategyName}' from this system?\n\nAny copies you made of it are kept.", "Remove Shared Strategy", MessageButton.YesNo, MessageIcon.Question, MessageResult.No) != MessageResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Removing '{row.LocalStrategyName}'...";
        try
        {
            var result = await _installService.RemoveAsync(row.LocalStrategyName);
            // A failed result shows as a warning. A thrown exception below shows as an error.
            if (!result.IsSuccess)
                MessageBoxService.ShowMessage(result.ErrorMessage, "Remove Shared Strategy", MessageButton.OK, MessageIcon.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed removing shared strategy {Local}", row.LocalStrategyName);
            MessageBoxService.ShowMessage($"Error removing strategy: {ex.Message}", "Remove Shared Strategy", MessageButton.OK, MessageIcon.Error);
        }
        finally
        {
            IsLoading = false;
            await LoadAsync();
        }
    }

    [Command]
    public async Task RefreshAsync() => await LoadAsync();
}
