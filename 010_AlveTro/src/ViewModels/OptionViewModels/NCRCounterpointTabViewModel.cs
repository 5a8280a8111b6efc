using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// NCR Counterpoint tab - <see cref="NCRCounterpointTabViewModel"/>.
///
/// Backs the NCR Counterpoint workspace tab. The tab renders the existing
/// NCRView as its reference UI while wrapping it in this view model for
/// interface compliance.
/// </summary>
[POCOViewModel]
public class NCRCounterpointTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    private readonly ILogger<NCRCounterpointTabViewModel> logger;
    private readonly NCRViewModel ncrViewModel;

    public NCRCounterpointTabViewModel(
        ILogger<NCRCounterpointTabViewModel> logger,
        NCRViewModel ncrViewModel)
    {
        this.logger = logger;
        this.ncrViewModel = ncrViewModel;
    }

    /// <summary>
    /// Exposed so the view can bind the NCR panel, which loads and saves its own settings.
    /// </summary>
    public NCRViewModel InnerViewModel => ncrViewModel;

    /// <summary>
    /// Nothing to load here; the inner view model handles its own settings.
    /// </summary>
    public Task LoadSettingsAsync()
    {
        logger.LogDebug("NCR Counterpoint settings loaded");
        return Task.CompletedTask;
    }

    public Task SaveSettingsAsync()
    {
        logger.LogDebug("NCR Counterpoint settings saved (handled by inner VM)");
        return Task.CompletedTask;
    }
}
