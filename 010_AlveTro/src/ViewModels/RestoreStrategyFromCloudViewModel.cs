/*
 * Loads the list of strategy backups stored in the cloud for this store and exposes it to the
 * view, with a status text and a busy flag. LoadAsync reads the store number from the settings
 * service and stops with a message if it is empty. Otherwise it asks the API client for the
 * backups of that store and the primary vendor, and converts each date to local time. It then
 * replaces BackupEntries in one assignment. IsLoading is reset in the finally block, so it also
 * clears on the early return and on errors.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class RestoreStrategyFromCloudViewModel : ViewModelBase
{
    private readonly IApiClientService _apiClientService;
    private readonly IApplicationSettingsService _settingsService;

    public RestoreStrategyFromCloudViewModel(
        IApiClientService apiClientService,
        IApplicationSettingsService settingsService)
    {
        _apiClientService = apiClientService;
        _settingsService = settingsService;
    }

    public virtual ObservableCollection<StrategyBackupListItemDto> BackupEntries { get; set; }
    public virtual StrategyBackupListItemDto? SelectedEntry { get; set; }
    public virtual bool IsLoading { get; set; }
    public virtual string? StatusMessage { get; set; }

    public async Task LoadAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading backup history...";
        // The old list is cleared before the fetch, so a failed or unconfigured load leaves the
        // list empty rather than stale.
        BackupEntries = [];

        try
        {
            var storeNumber = _settingsService.StoreNumber ?? "";
            if (string.IsNullOrEmpty(storeNumber))
            {
                StatusMessage = "Store number is not configured.";
                return;
            }

            var entries = await _apiClientService.GetStrategyBackupListAsync(storeNumber, _settingsService.PrimaryVendorId);

            // Convert UTC to local time for display
            foreach (var entry in entries)
                entry.BackupDate = entry.BackupDate.ToLocalTime();

            BackupEntries = new ObservableCollection<StrategyBackupListItemDto>(entries);
            // An empty status means at least one backup was found. A zero count shows a message
            // instead. Exceptions put their message here rather than propagating.
            StatusMessage = entries.Count == 0 ? "No backups found." : "";
        }
        catch (System.Exception ex)
        {
            StatusMessage = $"Error loading backups: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
