using DevExpress.Mvvm.DataAnnotations;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// MI9 tab — <see cref="Mi9TabViewModel"/>.
///
/// MI9 sub-tab of Options: hosts the shared main-table / file-settings panel
/// (<see cref="SingleMainTableOptionViewModel"/>), the
/// single-main-table analog of
/// <see cref="NCRCounterpointTabViewModel"/>.
///
/// The actual load logic lives in
/// <see cref="SingleMainTableOptionViewModel"/> (injected separately); the
/// wrapper exists so the MI9 tab has its own typed view-model registration.
/// </summary>
[POCOViewModel]
public class Mi9TabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    private readonly ILogger<Mi9TabViewModel> logger;

    public Mi9TabViewModel(
        ILogger<Mi9TabViewModel> logger,
        SingleMainTableOptionViewModel singleMainTableOption)
    {
        this.logger = logger;

        // Delegate to the injected instance so LoadSettingsAsync
        // uses the exact same object the tab binds to.
        SingleMainTableOption = singleMainTableOption;
    }

    public async Task LoadSettingsAsync()
    {
        // Unlike the other tabs no busy overlay is set here; the panel's own LoadAsync runs under
        // this flag.
        _isLoading = true;
        try
        {
            // Tolerates a null injection, in which case only IsDirty is reset.
            if (SingleMainTableOption != null)
                await SingleMainTableOption.LoadAsync();
            // Loading must not leave the tab marked as changed.
            IsDirty = false;
        }
        catch (Exception ex)
        {
            // Failures are logged only; the tab stays usable with whatever the panel has loaded.
            logger.LogError(ex, "Failed to load the MI9 tab.");
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Persistence is left to the panel, so this is a no-op.
    /// </summary>
    public Task SaveSettingsAsync() => Task.CompletedTask;
}
