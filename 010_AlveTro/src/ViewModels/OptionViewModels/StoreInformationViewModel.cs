/*
 * Builds the vendor, RSC and point-of-sale selection lists from known-list data and pre-selects
 * entries from stored application settings, all in the constructor. Each selection falls back
 * through a chain of choices when the stored value has no match in its list. The grouping,
 * store-number and contact properties start at their defaults and are not read from settings here.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// Backs the Store Information option tab.
/// </summary>
[POCOViewModel]
public class StoreInformationViewModel : ViewModelBase
{
    public StoreInformationViewModel(
        IApplicationSettingsService applicationSettingsService,
        IGlobalFileConfigService globalFileConfigService,
        ILorraBexKnownListService knownListService)
    {
        // Add the option-only "Unknown (0)" placeholder when the vendor list has none.
        VendorList = knownListService.Vendors;
        // Detection uses VendorType, so a list that already holds an Unknown-typed vendor is left
        // as is; otherwise the placeholder, with a null VendorID and RSVendorID 0, goes in at
        // index 0 of the list returned by Vendors.
        if (!VendorList.Any(x => x.VendorType == VendorTypeEnum.Unknown))
            VendorList.Insert(0, new VendorDTO
            {
                VendorID = null,
                Name = "Unknown",
                NameShort = "Unknown",
                NameLong = "Unknown",
                RSVendorID = 0
            });

        // Pre-select from settings, falling back to the first list item when nothing is stored.
        VendorSelected = VendorList
            .FirstOrDefault(x => x.VendorID == applicationSettingsService.LorraBexVendor.VendorId)
            ?? VendorList.First();

        // RSC list is filtered to the configured vendor.
        RSCList = knownListService.RSCs
            .Where(x => x.VendorID == applicationSettingsService.LorraBexVendor.VendorId)
            .ToList();
        // Tries the stored RSC code, then any RSC for the selected vendor, then the first entry;
        // RSCSelected is null when the filtered list is empty.
        RSCSelected = RSCList.FirstOrDefault(x => x.Code == applicationSettingsService.RSC)
            ?? RSCList.FirstOrDefault(x => x.VendorID == VendorSelected.VendorID)
            ?? RSCList.FirstOrDefault();
        POSList = PointOfSale.SystemList;
        // Tries the stored system type, then the None type, then the first entry; POSSelected is
        // null only when SystemList is empty.
        POSSelected = POSList.FirstOrDefault(x => x.PointOfSaleSystemType == applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemType)
            ?? POSList.FirstOrDefault(x => x.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.None)
            ?? POSList.FirstOrDefault();
    }

    public virtual VendorDTO VendorSelected { get; set; }

    public virtual List<VendorDTO> VendorList { get; set; }

    public virtual RSCDTO RSCSelected { get; set; }

    public virtual List<RSCDTO> RSCList { get; set; }

    public virtual PointOfSaleSystem POSSelected { get; set; }

    public virtual List<PointOfSaleSystem> POSList { get; set; }

    public virtual bool UseStoreGrouping { get; set; }

    public virtual string StoreNumber { get; set; } = string.Empty;

    public virtual string ContactName { get; set; } = string.Empty;

    public virtual string ContactEmail { get; set; } = string.Empty;
}
