/*
 * Loads mailbox export batches from the batch service and shows them filtered by mode (Load,
 * Finalize, Manage) and by a two-entry show selector. InitializeAsync sets Mode, replaces the
 * backing list with the service's batches, then calls SelectedIndexChanged to fetch details for
 * any selected batch. Batches is rebuilt from the backing list on every read, so changing Mode or
 * the selector index changes what the view sees without refetching.
 */
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class ManageMailboxBatchViewModel : DevExpress.Mvvm.ViewModelBase
{
    private int itemsToShowSelectedIndex;
    private List<DRAVEZAMailBox_ExportBatchViewModel> batches = [];
    private readonly AlveTro.Services.IDIBMailboxBatchService dravezaMailboxBatchService;

    public enum ManageMode
    {
        Load,
        Finalize,
        Manage
    }

    public ManageMailboxBatchViewModel(ILogger<ManageMailboxBatchViewModel> logger,
        IDIBMailboxBatchService dravezaMailboxBatchService)
    {
        // TargetItemName is read here while Mode still holds its default, Load, and this list is
        // not rebuilt later.
        var tempList = new List<string>() { TargetItemName, "All Batches" };
        ItemsToShowList = new ObservableCollection<string>(tempList);
        // Setting through the property rather than the field raises notifications for Batches and
        // TargetItemName as well.
        ItemsToShowSelectedIndex = 0;
        this.dravezaMailboxBatchService = dravezaMailboxBatchService;
    }

    public async Task InitializeAsync(ManageMode mode)
    {
        // Set Settings
        Mode = mode;

        // Go to DB and get batches
        this.batches = await dravezaMailboxBatchService.GetBatchViewModelsAsync();
        // Loads details for the current selection, if one is already set.
        await SelectedIndexChanged();
    }


    public virtual ObservableCollection<DRAVEZAMailBox_ExportBatchViewModel> Batches
    {
        get
        {
            // Index 0 keeps only unprinted batches in Load mode, or batches not yet uploaded in
            // Finalize mode; any other index, and Manage mode, returns every batch. Each read
            // returns a new collection over the same item objects.
            switch (Mode)
            {
                case ManageMode.Load:
                    if (ItemsToShowSelectedIndex == 0)
                        return new ObservableCollection<DRAVEZAMailBox_ExportBatchViewModel>(batches.Where(x => !x.PrintDate.HasValue));
                    else
                        return new ObservableCollection<DRAVEZAMailBox_ExportBatchViewModel>(batches);
                case ManageMode.Finalize:
                    if (ItemsToShowSelectedIndex == 0)
                        return new ObservableCollection<DRAVEZAMailBox_ExportBatchViewModel>(batches.Where(x => !x.UploadToMailboxDate.HasValue));
                    else
                        return new ObservableCollection<DRAVEZAMailBox_ExportBatchViewModel>(batches); ;
                default:
                    return new ObservableCollection<DRAVEZAMailBox_ExportBatchViewModel>(batches);
            }
        }
        // Replaces the backing list wholesale; reading back reapplies the current filter, so it
        // can return fewer items than were set.
        set { batches = value.ToList(); RaisePropertyChanged(nameof(Batches)); }
    }

    public virtual DRAVEZAMailBox_ExportBatchViewModel? BatchSelected { get; set; }

    public virtual bool CanDelete
    {
        get
        {
            return Mode == ManageMode.Manage;
        }
    }

    public virtual bool CanFinalize
    {
        get
        {
            if (Mode == ManageMode.Finalize)
            {
                // True only in Finalize mode when at least one batch in the filtered view is
                // checked, e.g. index 0 with one unuploaded checked batch.
                if (Batches?.Count > 0)
                    // Any that are checkd for finalization
                    if (Batches.Any(x => x.IsChecked == true))
                        return true;
            }
            return false;
        }
    }

    public virtual bool CanLoad
    {
        get
        {
            return Mode == ManageMode.Load;
        }
    }

    public virtual string HeaderText
    {
        get
        {
            return Mode switch
            {
                ManageMode.Load => "Load Batch",
                ManageMode.Finalize => "Finalize & Submit Batch",
                _ => "Manage Batches"
            };
        }
    }

    public virtual ObservableCollection<string> ItemsToShowList { get; set; }

    public virtual int ItemsToShowSelectedIndex
    {
        get => itemsToShowSelectedIndex;
        // Raising Batches here makes bound lists re-run the filter for the new index.
        set { itemsToShowSelectedIndex = value; RaisePropertiesChanged(nameof(ItemsToShowSelectedIndex), nameof(Batches), nameof(TargetItemName)); }
    }

    public virtual ManageMode Mode { get; set; }

    public virtual string TargetItemName
    {
        get
        {
            return Mode switch
            {
                ManageMode.Load => "Not Yet Printed",
                ManageMode.Finalize => "Ready to Finalize",
                _ => "All Batches"
            };
        }
    }

    public async Task SelectedIndexChanged()
    {
        // If details haven't been loaded, load them            
        if (BatchSelected is not null) if (BatchSelected.BatchDetails is null)
                BatchSelected.BatchDetails = new(await this.dravezaMailboxBatchService.GetBatchDetailsAsync(BatchSelected.ID));

        // Raised by name so bound summary fields re-read after details load.
        RaisePropertiesChanged("SkuCount", "Increases", "Decreases", "NoChange");
    }
}
