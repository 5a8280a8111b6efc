/*
 * Backs the configuration screen by exposing vendor, code, point-of-sale, store and contact values
 * for binding, and fills them from saved application settings when the view loads. Loaded takes
 * the point-of-sale list first and then checks the connection string. Only when that check
 * succeeds does it select the saved vendor, point-of-sale system and code, each falling back to a
 * first entry, and copy the store and contact text. The code list is filtered by the selected
 * vendor, so the vendor must be chosen before the code.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;

namespace AlveTro.ViewModels.ConfigurationViewModels;

[POCOViewModel]
public class ConfigurationViewModel : ViewModelBase
{
    #region Fields (3)

    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ILogger<ConfigurationViewModel> logger;
    private readonly IApplicationSettingsService applicationSettingsService;

    #endregion Fields

    #region Constructors (1)

    public ConfigurationViewModel(ILogger<ConfigurationViewModel> logger,
                                  IConnectionStringProvider connectionStringProvider,
                                  IApplicationSettingsService applicationSettingsService,
                                  DatabaseService databaseService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;
        this.connectionStringProvider = connectionStringProvider;
        this.logger.LogInformation("Instantiated {class}", nameof(ConfigurationViewModel));

        var myCS = databaseService.ActiveConnectionString;
    }

    #endregion Constructors

    #region Properties (12)

    public virtual string Title { get; set; } = "Configuration";
    public virtual VendorTypeEnum VendorTypeSelected { get; set; }
    public virtual List<VendorDTO> VendorList { get; set; } = [];
    /// <summary>
    /// RSCList is computed from VendorSelected, so the setter raises change for both names;
    /// otherwise a bound code list would keep showing the previous vendor's codes.
    /// </summary>
    public virtual VendorDTO VendorSelected { get => vendorSelected; set { vendorSelected = value; RaisePropertiesChanged(nameof(VendorSelected), nameof(RSCList)); } }
    public virtual RSCDTO RSCSelected { get; set; }
    private List<RSCDTO> RSCListFull { get; set; }
    /// <summary>
    /// Rebuilt on every read: keeps codes whose VendorID matches the selected vendor or is 0, so 0
    /// acts as "any vendor". With vendor 5 selected, entries for vendors 5 and 0 stay and vendor 7
    /// is dropped. A null full list gives an empty list.
    /// </summary>
    public virtual List<RSCDTO> RSCList => RSCListFull?.Where(x => x.VendorID == VendorSelected?.VendorID || x.VendorID == 0).ToList() ?? [];
    public virtual PointOfSaleSystem POSSelected { get; set; }
    public virtual List<PointOfSaleSystem> POSList { get; set; } = [];
    public virtual string StoreNumber { get; set; } = string.Empty;
    public virtual string ContactName { get; set; } = string.Empty;
    public virtual string ContactEmail { get; set; } = string.Empty;

    #endregion Properties

    #region Methods (1)

    /// <summary>
    /// Declared async void, so callers cannot await it; the try block keeps any exception from
    /// escaping to the dispatcher.
    /// </summary>
    public async void Loaded()
    {
        try
        {
            RaisePropertyChanged(nameof(RSCSelected));


            POSList = PointOfSale.SystemList;

            // Saved selections are restored only when this check succeeds; otherwise the bound
            // values keep their defaults.
            var result = await connectionStringProvider.ConnectionStringIsValidAsync(null, CancellationToken.None);
            if (result.IsSuccess)
            {
                var vendor = applicationSettingsService.LorraBexVendor;
                // Falls back to the first vendor when the saved one is missing, and to null when
                // VendorList is empty.
                VendorSelected = VendorList.FirstOrDefault(x => x.VendorID == vendor?.VendorId) ?? VendorList.FirstOrDefault();

                var pos = applicationSettingsService.PointOfSaleSystem;
                // The fallback order is the saved system type, then LorraBex, then the first entry.
                POSSelected = POSList.FirstOrDefault(x => x.PointOfSaleSystemType == pos?.PointOfSaleSystemType)
                              ?? POSList.FirstOrDefault(x => x.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.LorraBex)
                              ?? POSList.FirstOrDefault();
                // Must run after VendorSelected is set, because RSCList reads it. The fallback is
                // the first code in the vendor's filtered list.
                RSCSelected = RSCList.FirstOrDefault(x => x.Code == applicationSettingsService.RSC) ?? RSCList.FirstOrDefault();

                StoreNumber = applicationSettingsService.StoreNumber;
                ContactName = applicationSettingsService.ContactName;
                ContactEmail = applicationSettingsService.ContactEmail;
            }

            this.logger.LogInformation("Database initialized successfully.");
        }
        catch (Exception e)
        {
            // Any failure in the list loads or the connection check is logged here, leaving
            // earlier assignments in place.
            this.logger.LogError(e, "Error initializing database.");
        }
    }

    private VendorDTO vendorSelected;

    #endregion Methods
}
