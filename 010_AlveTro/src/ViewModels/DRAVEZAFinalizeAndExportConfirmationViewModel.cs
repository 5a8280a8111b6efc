/*
 * Backs a prompt that confirms finalizing and exporting a number of batches, with a choice between
 * all items and changed items only. Initialize must run first. It sets the batch count that
 * Question reads and restores the last choice from application settings. Each later change of
 * choice is saved straight back to those settings.
 */
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using System.Collections.ObjectModel;
using DevExpress.Mvvm;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class DRAVEZAFinalizeAndExportConfirmationViewModel : ViewModelBase
{
    protected DRAVEZAFinalizeAndExportConfirmationViewModel(IGlobalFileConfigService globalFileConfigService,
        ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
    }


    public void Initialize(int batchesCount)
    {
        this.batchesCount = batchesCount;
        RecordsToExport = ["All Items (default)", "Change Items only!"];

        // Writes the backing field directly, so restoring the saved index does not write it back
        // to settings or raise change notifications.
        draveZaRecordsToExportSelectedIndex = applicationSettingsService.GetValue(ApplicationSettingKey.DRAVEZASettings_RecordsToExportSelectedIndex, 0);
    }

    private int batchesCount;
    private readonly ApplicationSettingsService applicationSettingsService;

    public virtual string AlwaysContent => DRAVEZARecordsToExportSelectedIndex == 0 ? "ALWAYS Select All Items" : "ALWAYS Change Items only!";

    public virtual bool AlwaysChecked { get; set; }

    /// <summary>
    /// Stays -1 until Initialize runs. RecordsToUpload treats -1 like any other nonzero index, as
    /// change records.
    /// </summary>
    private int draveZaRecordsToExportSelectedIndex = -1;

    public virtual int DRAVEZARecordsToExportSelectedIndex
    {
        get => draveZaRecordsToExportSelectedIndex;
        set
        {
            draveZaRecordsToExportSelectedIndex = value;

            applicationSettingsService.SetValue(ApplicationSettingKey.DRAVEZASettings_RecordsToExportSelectedIndex, value);

            RaisePropertiesChanged("DRAVEZARecordsToExportSelectedIndex", "AlwaysContent");
        }
    }
    public virtual ObservableCollection<string> RecordsToExport { get; set; } = [];

    /// <summary>
    /// Only a count of exactly one reads "batch"; 0 and every other count read "batches".
    /// </summary>
    public virtual string Question => batchesCount == 1 ? $"Are you sure you want to Finalize and Export {batchesCount} batch to Do it Best?" : $"Are you sure you want to Finalize and Export {batchesCount} batches to Do it Best?";

    public DRAVEZARecordsToUploadType RecordsToUpload
    {
        get
        {
            return DRAVEZARecordsToExportSelectedIndex != 0 ? DRAVEZARecordsToUploadType.ChangeRecords : DRAVEZARecordsToUploadType.AllRecords;
        }
    }
}
