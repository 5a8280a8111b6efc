/*
 * Binds one checkbox to the ExportOnlyTheLastTouchedStepOnTheArea setting. LoadSettingsAsync reads
 * the setting, defaulting to false, while _isLoading is set so that the change handler does not
 * write it back. After that, each user toggle is written at once as "True" or "False".
 * SaveSettingsAsync has nothing left to do.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// FenteBex tab — <see cref="FenteBexTabViewModel"/>.
///
/// Backs the FenteBex workspace tab and its "Show Last Touched Step"
/// checkbox. Changes persist immediately via
/// <c>OnExportLastTouchedStepChanged</c>.
/// </summary>
[POCOViewModel]
public class FenteBexTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    private readonly ILogger<FenteBexTabViewModel> logger;
    private readonly AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService;

    public FenteBexTabViewModel(
        ILogger<FenteBexTabViewModel> logger,
        AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
    }

    public virtual bool ExportLastTouchedStep { get; set; }

    // -- Property-changed handlers --

    protected void OnExportLastTouchedStepChanged()
    {
        // This guard stops the value assigned during load from being written back.
        if (_isLoading) return;
        // The returned task is discarded, so the write may finish after the handler returns.
        _ = applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.ExportOnlyTheLastTouchedStepOnTheArea,
            ExportLastTouchedStep.ToString());
    }

    // -- Load / Save --

    public async Task LoadSettingsAsync()
    {
        // Busy overlay while the settings load.
        IsBusy = true;
        _isLoading = true;
        try
        {
            // If the setting is missing, false is used.
            ExportLastTouchedStep = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.ExportOnlyTheLastTouchedStepOnTheArea, false);
            logger.LogDebug("FenteBex settings loaded");
        }
        catch (Exception ex)
        {
            // A load failure is logged and swallowed, so the checkbox keeps its previous value.
            logger.LogError(ex, "Error loading FenteBex settings");
        }
        finally
        {
            // The flags are reset in finally, so later toggles persist even after a failed load.
            _isLoading = false;
            IsBusy = false;
        }
    }

    public Task SaveSettingsAsync() => Task.CompletedTask;
}
