using AlveTro.ViewModels.OptionViewModels.Base;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// Bistrack POS settings tab wrapper.
/// The Bistrack connection is managed through the <see cref="BistrackOptionsViewModel"/>,
/// which persists its own settings.
/// </summary>
[POCOViewModel]
public class BistrackTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    /// <summary>
    /// Only the logger is kept here; every Bistrack setting lives on the inner view model.
    /// </summary>
    private readonly ILogger<BistrackTabViewModel> logger;
    private readonly BistrackOptionsViewModel bistrackViewModel;

    /// <summary>
    /// Initializes a new <see cref="BistrackTabViewModel"/>.
    /// </summary>
    public BistrackTabViewModel(
        ILogger<BistrackTabViewModel> logger,
        BistrackOptionsViewModel bistrackViewModel)
    {
        this.logger = logger;
        this.bistrackViewModel = bistrackViewModel;
    }

    /// <summary>
    /// Gets the inner Bistrack options view model for XAML binding.
    /// </summary>
    public BistrackOptionsViewModel InnerViewModel => bistrackViewModel;

    /// <summary>
    /// Loads Bistrack settings. The inner view model handles its own loading.
    /// </summary>
    public Task LoadSettingsAsync()
    {
        // There is nothing to read at this level, so this completes synchronously and only logs.
        logger.LogDebug("Bistrack settings loaded");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves Bistrack settings.
    /// Note: The inner BistrackOptionsViewModel auto-saves via ApplicationSettingsService.
    /// </summary>
    public Task SaveSettingsAsync()
    {
        // Nothing is written here, so saving the tab never overrides what the inner view model has
        // already stored.
        logger.LogDebug("Bistrack settings saved (auto-persisted by inner VM)");
        return Task.CompletedTask;
    }
}
