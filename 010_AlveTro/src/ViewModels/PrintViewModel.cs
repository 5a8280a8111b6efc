/*
 * Backs a print and export dialog: InitializeAsync hands in the full record list,
 * GetPrintableRecords filters it by the future-price option, and the MainTableDataFiltered setter
 * recomputes the skip and count limits that RecordsToPrint applies. Changing the changes-to-print
 * or future-price selection rebuilds the filtered list, while SkipRecords and PrintXRecords clamp
 * each other against its count. The destination, store group index and mailbox flag are written to
 * the application settings service as they change. Print and Cancel both close the document
 * through DocumentOwner and differ only in the Cancelled flag the caller reads afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.DXSplashScreen;
using AlveTro.Extensions;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Propello;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// With the DevExpress POCO attribute a generated subclass overrides the virtual properties to
/// raise change notifications, which is why the constructor can stay protected.
/// </summary>
[POCOViewModel]
public class PrintViewModel : ViewModelBase, IDocumentContent
{
    private int changesToPrintSelectedIndex;
    private bool createMailboxBatch;
    private int futurePriceOptionSelectedIndex;
    private int selectedDestinationIndex;
    private decimal skipRecords;
    private ISplashScreenManagerService? splashScreenService;
    private bool? _propelloApiAllowed;
    /// <summary>
    /// Starts true, so closing the dialog any way other than Print counts as cancelled.
    /// </summary>
    public virtual bool Cancelled { get; set; } = true;
    /// <summary>
    /// -1 marks the value as not yet loaded; the getter reads the saved setting once, defaulting to
    /// 0.
    /// </summary>
    private int storeGroupSelectedPrintIndex = -1;
    private bool initialized = false;

    /// <summary>
    /// Backing list for MainTableDataFiltered; GetPrintableRecords also resets it directly.
    /// </summary>
    private List<mainTable> mainTableDataFiltered = new();
    private decimal printXRecords = 1;
    private readonly ILogger<PrintViewModel> logger;
    private readonly ApplicationSettingsService applicationSettingsService;

    protected PrintViewModel(ILogger<PrintViewModel> logger, DatabaseService databaseService, IGlobalFileConfigService globalFileConfigService, ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;
    }

    public virtual int ChangesToPrintSelectedIndex
    {
        get => changesToPrintSelectedIndex;
        set
        {
            // Index 0 means all filtered records; any other index makes RecordsToPrint apply the
            // skip and count window.
            changesToPrintSelectedIndex = value;
            // Refiltering goes through the MainTableDataFiltered setter, so the limits are
            // recomputed as well.
            MainTableDataFiltered = GetPrintableRecords();
            RaisePropertiesChanged(nameof(ChangesToPrintSelectedIndex));
        }
    }

    public virtual int StoreGroupSelectedPrintIndex
    {
        get
        {
            if (this.storeGroupSelectedPrintIndex == -1)
                this.storeGroupSelectedPrintIndex = applicationSettingsService.GetValue(ApplicationSettingKey.PrintStoreGroupSelectedIndex, defaultValue: 0);
            return this.storeGroupSelectedPrintIndex;
        }
        set
        {
            this.storeGroupSelectedPrintIndex = value;
            applicationSettingsService.SetValue(ApplicationSettingKey.PrintStoreGroupSelectedIndex, value);
            this.RaisePropertiesChanged(nameof(StoreGroupSelectedPrintIndex));
        }
    }

    public virtual bool CreateMailboxBatch
    {
        get => createMailboxBatch;
        set
        {
            createMailboxBatch = value;
            applicationSettingsService.SetValue(ApplicationSettingKey.CreateMailboxBatch, createMailboxBatch);
            RaisePropertiesChanged(nameof(CreateMailboxBatch));
        }
    }

    public virtual bool UseStoreGrouping { get; set; }

    /// <summary>
    /// When set (demo license), limits exports to this many records
    /// without activating a license. Null means no limit.
    /// </summary>
    public virtual int? DemoExportLimit { get; set; }

    public bool IsDemoExportLimited => DemoExportLimit.HasValue;

    /// <summary>
    /// Empty when there is no demo limit.
    /// </summary>
    public string DemoExportNote =>
        DemoExportLimit is { } limit
            ? $"Demo license: up to {limit} records per export without activating. Choose All Records to export everything and activate your license."
            : string.Empty;

    public IDocumentOwner? DocumentOwner { get; set; }

    public virtual int FuturePriceOptionSelectedIndex
    {
        get => futurePriceOptionSelectedIndex;
        set
        {
            futurePriceOptionSelectedIndex = value;
            MainTableDataFiltered = GetPrintableRecords();
            RaisePropertiesChanged(nameof(FuturePriceOptionSelectedIndex));
        }
    }

    public virtual List<mainTable> MainTableDataFiltered
    {
        get => mainTableDataFiltered;
        set
        {
            mainTableDataFiltered = value;

            // Example with 10 records: both maxima become 10, then MaxSkipRecords drops to 9. With
            // an empty list it stays 0 rather than -1, which is why the decrement is guarded by
            // the count check.
            if (mainTableDataFiltered != null)
            {
                MaxSkipRecords = mainTableDataFiltered.Count;
                MaxPrintXRecords = mainTableDataFiltered.Count;

                // In all-records mode the print count follows the full list size.
                if (ChangesToPrintSelectedIndex == 0)
                    PrintXRecords = MaxPrintXRecords;

                if (mainTableDataFiltered.Count > 0)
                    MaxSkipRecords = mainTableDataFiltered.Count - 1;

                // Existing selections are pulled inside the new limits; each setter then clamps
                // the other value again.
                if (SkipRecords > MaxSkipRecords)
                    SkipRecords = MaxSkipRecords;

                if (PrintXRecords > MaxPrintXRecords)
                    PrintXRecords = MaxPrintXRecords;
            }
            else
            {
                MaxPrintXRecords = 0;
                PrintXRecords = 0;
                MaxSkipRecords = 0;
            }

            RaisePropertyChanged(nameof(MainTableDataFiltered));
        }
    }

    public virtual List<mainTable> MainTableDataUnfiltered { get; set; }

    public virtual decimal MaxPrintXRecords { get; set; }

    public virtual decimal MaxSkipRecords { get; set; }

    public virtual string PrintButtonText
    {
        get
        {
            // An index outside the enum falls through to "Print". SelectedDestinationIndex raises
            // a change for this property because the text depends on it.
            var btnText = SelectedDestinationIndex switch
            {
                (int)PrintDestinationEnum.TextFile => "Send to " + TextDestinationPrefix + " File",
                (int)PrintDestinationEnum.ExcelFile => "Send to Excel File",
                (int)PrintDestinationEnum.LabelMaster => "Send to Label Master",
                (int)PrintDestinationEnum.CustomTextFile =>
                    PrintDestinationLabels.CustomButtonText(
                        applicationSettingsService.PointOfSaleSystemType,
                        PropelloApiAllowed),
                _ => "Print"
            };
            return btnText;
        }
    }

    public virtual PrintDestinationEnum PrintDestination
    {
        // Assumes the index order matches PrintDestinationEnum and SendToItems.
        get => (PrintDestinationEnum)SelectedDestinationIndex;
    }

    public virtual decimal PrintXRecords
    {
        get => printXRecords;
        set
        {
            printXRecords = value;
            // Example: 10 records and 8 to print caps the skip at 2. The field is written
            // directly, so the SkipRecords setter's own clamp does not run. Both notifications are
            // raised instead.
            var remainingRecords = mainTableDataFiltered.Count - printXRecords;
            if (skipRecords > remainingRecords)
                skipRecords = remainingRecords;
            this.RaisePropertiesChanged(nameof(PrintXRecords), nameof(SkipRecords));
        }
    }

    public virtual List<mainTable> RecordsToPrint
    {
        get
        {
            // Example: 10 records, skip 3, print 4 returns the records at positions 3 through 6. A
            // value of 0 bypasses its step, so a print count of 0 means no cap. Convert.ToInt32
            // rounds any fractional decimal to the nearest whole number.
            if (ChangesToPrintSelectedIndex != 0)
            {
                var itemsToPrint = MainTableDataFiltered;

                if (Convert.ToInt32(SkipRecords) > 0)
                {
                    itemsToPrint = itemsToPrint.Skip(Convert.ToInt32(SkipRecords)).ToList();
                }

                if (Convert.ToInt32(PrintXRecords) > 0)
                {
                    itemsToPrint = itemsToPrint.Take(Convert.ToInt32(PrintXRecords)).ToList();
                }

                return itemsToPrint;
            }

            return MainTableDataFiltered;
        }
    }

    public virtual int SelectedDestinationIndex
    {
        get => selectedDestinationIndex;
        set
        {
            selectedDestinationIndex = value;
            // Persisted on each change and read back by InitializeAsync.
            applicationSettingsService.SetValue(ApplicationSettingKey.PrintSelectedDestinationIndex, selectedDestinationIndex);
            RaisePropertiesChanged(nameof(SelectedDestinationIndex), nameof(PrintButtonText));
        }
    }

    /// <summary>
    /// Order must match PrintDestinationEnum, since the selected position is cast straight to it.
    /// </summary>
    public virtual List<string> SendToItems => [TextFileExportText, "Excel File", "Label Master", POSCustomExportText];

    public virtual decimal SkipRecords
    {
        get => skipRecords;
        set
        {
            // Negative input is stored as 0. Example: with 10 records, skipping 7 caps the print
            // count at 3.
            if (value < 0)
                skipRecords = 0;
            else
                skipRecords = value;

            var remainingRecords = mainTableDataFiltered.Count - skipRecords;

            if (printXRecords > remainingRecords)
                printXRecords = remainingRecords;

            this.RaisePropertiesChanged(nameof(SkipRecords), nameof(PrintXRecords));
        }
    }

    private string TextDestinationPrefix
    {
        get
        {
            // ICNet variants get a "Text" suffix and Propello gets "Import CSV". Other gets
            // "Excel" only for one specific store number. Every remaining type falls back to plain
            // "Text".
            return applicationSettingsService.PointOfSaleSystemType switch
            {
                PointOfSaleSystemTypeEnum.ICNet
                    or PointOfSaleSystemTypeEnum.ICNetLegacy
                    or PointOfSaleSystemTypeEnum.ICNetNXT =>
                    $"{applicationSettingsService.PointOfSaleSystemTypeName} Text",

                PointOfSaleSystemTypeEnum.Propello =>
                    $"{applicationSettingsService.PointOfSaleSystemTypeName} Import CSV",

                PointOfSaleSystemTypeEnum.Other when applicationSettingsService.StoreNumber.Equals("5690") =>
                    $"{applicationSettingsService.PointOfSaleSystemTypeName} Excel",

                _ => "Text"
            };
        }
    }

    public virtual string POSCustomExportText =>
        PrintDestinationLabels.CustomDestinationText(
            applicationSettingsService.PointOfSaleSystemType,
            PropelloApiAllowed);

    private bool PropelloApiAllowed =>
        _propelloApiAllowed ??= DI.Get<IPropelloConnectionService>() is { }
            propelloService && PropelloDirectIntegrationPolicy.IsAllowed(
                propelloService.GetAvailability());

    /// <summary>
    /// Trim guards against stray spaces around the prefix.
    /// </summary>
    public virtual string TextFileExportText => $"{TextDestinationPrefix} File".Trim();

    public object Title { get; set; }

    public virtual int TotalRecordsToPrint
    {
        get
        {
            if (MainTableDataFiltered != null)
                return MainTableDataFiltered.Count;
            else
                return 0;
        }
    }

    protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

    protected ISplashScreenManagerService? SplashScreenService
    {
        get
        {
            // Resolved lazily and given a fresh DXSplashScreenViewModelEx; any exception is
            // swallowed and leaves the field null, so a later access tries again.
            if (splashScreenService == null)
            {
                try
                {
                    splashScreenService = this.GetService<ISplashScreenManagerService>();
                    if (splashScreenService != null)
                        splashScreenService.ViewModel = new DXSplashScreenViewModelEx();
                }
                catch (Exception) { }
            }

            return splashScreenService;
        }
    }

    public async Task InitializeAsync(List<mainTable> mainTableList)
    {
        // Must be assigned first, because GetPrintableRecords reads it.
        this.MainTableDataUnfiltered = mainTableList;
        // The destination is restored on every call, with negative saved values reset to 0.
        SelectedDestinationIndex = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.PrintSelectedDestinationIndex, defaultValue: 0);
        if (SelectedDestinationIndex < 0)
            SelectedDestinationIndex = 0;

        // Filtering and the demo limit run only on the first call; later calls replace the
        // unfiltered list without refiltering.
        if (!initialized)
        {
            initialized = true;
            MainTableDataFiltered = GetPrintableRecords();
            // Setting the mode to 0 refilters again and sets the print count to the full list
            // size.
            ChangesToPrintSelectedIndex = 0;

            // Example: a limit of 50 with 200 records switches to windowed mode with skip 0 and 50
            // to print.
            if (DemoExportLimit is { } limit && MainTableDataFiltered.Count > limit)
            {
                ChangesToPrintSelectedIndex = 1;
                SkipRecords = 0;
                PrintXRecords = limit;
            }
        }
    }

    public void CalcLimits()
    {
        // Only raises a change notification so bindings re-read the values; nothing is recomputed
        // here.
        RaisePropertiesChanged(nameof(ChangesToPrintSelectedIndex));
    }

    public void Cancel()
    {
        try
        {
            // A failure while closing is logged and not rethrown.
            Cancelled = true;
            Close();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }

    public void Close()
    {
        // DocumentOwner must be set before this call; true asks the owner to force the close.
        DocumentOwner.Close(this, true);
    }

    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }

    public void Print()
    {
        // Cleared before closing so the caller sees a confirmed print.
        Cancelled = false;
        Close();
    }

    public void WindowClosing(CancelEventArgs e)
    {
    }

    private List<mainTable> GetPrintableRecords()
    {
        // The backing field is reset as a side effect, and option 1 also stores its result there.
        mainTableDataFiltered = new();
        if (MainTableDataUnfiltered != null)
        {
            if (FuturePriceOptionSelectedIndex == ((int)FuturePriceOptionEnum.OnlyExportRecordsWithSetFuturePrice))
            {
                // Records with a future price of 0 are left out.
                return MainTableDataUnfiltered.Where(x => x.FuturePrice != 0).ToList();
            }
            else if (FuturePriceOptionSelectedIndex == ((int)FuturePriceOptionEnum.DefaultMissingFuturePrices))
            {
                mainTableDataFiltered = MainTableDataUnfiltered.Select(item =>
                {
                    if (item.FuturePrice != 0)
                    {
                        return item;
                    }
                    // The record is copied before its price is changed, so the unfiltered list
                    // stays unchanged. Example: FuturePrice 0 and CurrentPrice 2.49 give a copy
                    // with FuturePrice 2.49.
                    var clonedMainTable = SimpleMapper.Map<mainTable, mainTable>(item);
                    clonedMainTable.FuturePrice = item.CurrentPrice;
                    return clonedMainTable;
                })
                    .ToList();

                return mainTableDataFiltered;
            }
            else
            {
                // Any other option index yields a new list holding the same record objects.
                return [.. MainTableDataUnfiltered];
            }
        }
        else
        {
            // With no unfiltered list the result is an empty list.
            return mainTableDataFiltered;
        }
    }

    public enum PrintDestinationEnum
    {
        TextFile = 0,
        ExcelFile = 1,
        LabelMaster = 2,
        CustomTextFile = 3
    }

    /// <summary>
    /// Values match the order of the future price options, since FuturePriceOptionSelectedIndex is
    /// compared with them directly (0 = only records with a future price, 1 = the current price
    /// stands in for a missing future price).
    /// </summary>
    public enum FuturePriceOptionEnum
    {
        OnlyExportRecordsWithSetFuturePrice = 0,
        DefaultMissingFuturePrices = 1
    }
}
