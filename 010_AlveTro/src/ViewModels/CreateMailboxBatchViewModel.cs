/*
 * Summarizes a list of price rows for a batch-creation dialog. Initialize stores the rows and a
 * default description, and each count property recomputes from those rows whenever it is read. The
 * two option flags read and write application settings directly, so their values live outside this
 * object. Initialize must run before any count property is read.
 */
using System.Collections.ObjectModel;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Common.Services;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class CreateMailboxBatchViewModel : ViewModelBase {
    private ApplicationSettingsService _applicationSettingsService;

    public CreateMailboxBatchViewModel(
        ApplicationSettingsService applicationSettingsService)
    {
        _applicationSettingsService = applicationSettingsService;
    }

    private ObservableCollection<mainTable> MainTableList;

    public void Initialize(ObservableCollection<mainTable> mainTableList) {
        // A null list becomes empty, so every count then reads "0".
        mainTableList ??= [];
        Description = $"Batch {DateTime.Now:d} {DateTime.Now:t}";
        MainTableList = mainTableList;
    }

    /// <summary>
    /// A FuturePrice of zero means no new price: for example, current 5 and future 0 counts under
    /// NoChange, not here.
    /// </summary>
    public virtual string Decreases =>
        MainTableList.Where(x => x.FuturePrice < x.CurrentPrice && x.FuturePrice != 0).Count().ToString();

    public virtual string Description { get; set; }

    public virtual bool FinalizeAfterCreation {
        get => _applicationSettingsService.GetValue(ApplicationSettingKey.TcmFinalizeAfterCreation, false);
        set {
            // The value is written to settings first, so the getter that bindings re-read after
            // the notification returns the new value.
            _applicationSettingsService.SetValue(ApplicationSettingKey.TcmFinalizeAfterCreation, value);
            RaisePropertyChanged();
        }
    }

    public virtual string Increases =>
        MainTableList.Where(x => x.FuturePrice > x.CurrentPrice && x.FuturePrice != 0).Count().ToString();

    public virtual string NoChange => MainTableList.Where(x => x.FuturePrice == x.CurrentPrice || x.FuturePrice == 0).Count().ToString();

    public virtual bool PrintAfterCreation {
        get => _applicationSettingsService.GetValue(ApplicationSettingKey.TcmPrintAfterCreation, false);
        set {
            _applicationSettingsService.SetValue(ApplicationSettingKey.TcmPrintAfterCreation, value);
            RaisePropertyChanged();
        }
    }

    public virtual string SkuCount => MainTableList.Count.ToString();
}
