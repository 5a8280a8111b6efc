/*
 * Holds the editable license settings (store number, vendor, RSC and point-of-sale system),
 * prefilled from application settings and the known-list service's cached lists. Each change to
 * the store number or vendor clears StoreIsValid and restarts a one-second one-shot timer. When
 * the timer elapses, the store is checked through the settings service, and a success is the only
 * way to set StoreIsValid, which CanSaveAndRetry requires. Choosing a vendor narrows RSCs from the
 * full list. SaveAndRetryAsync and Cancel set ShouldRetry and close the window through the current
 * window service, and the presenter reads the flag on close.
 */
using System.Diagnostics;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Timers;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.Services;
using System.Linq;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.Presenters.LicenseConfiguration;

[POCOViewModel]
public class LicenseConfigurationViewModel : ViewModelBase, IDocumentContent
{
    private readonly ILogger<LicenseConfigurationViewModel> logger;

    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly ILorraBexKnownListService knownListService;
    /// <summary>
    /// Debounce timer: one-shot, 1000 ms, restarted by the StoreNumber and VendorSelected setters.
    /// Validation therefore runs once, a second after the last edit. Elapsed is raised off the UI
    /// thread.
    /// </summary>
    private readonly System.Timers.Timer _typingTimer;

    // View properties
    public virtual LicenseValidationResult? ValidationResult { get; set; }
    public virtual string ErrorMessage { get; set; } = string.Empty;
    public virtual string WindowTitle { get; set; } = string.Empty;
    public virtual string StatusMessage { get; set; } = string.Empty;
    public virtual bool IsLoading { get; set; }
    public virtual bool IsValidating { get; set; }
    public virtual bool IsSaving { get; set; }
    /// <summary>
    /// Read by LicenseConfigurationPresenter when the window closes to decide whether validation is
    /// retried.
    /// </summary>
    public virtual bool ShouldRetry { get; set; }

    // Validation indicators
    public virtual bool StoreNumberHasError { get; set; }
    public virtual bool VendorHasError { get; set; }
    public virtual bool RSCHasError { get; set; }
    public virtual bool POSHasError { get; set; }
    /// <summary>
    /// Reset by every store number or vendor change. Only a successful ValidateStoreAsync sets it
    /// to true.
    /// </summary>
    public virtual bool StoreIsValid { get; set; }
    public virtual string StoreName { get; set; } = string.Empty;

    // Display lists
    public virtual ObservableCollection<VendorDTO> Vendors { get; set; } = [];
    /// <summary>
    /// Stays null until a vendor is chosen while AllRscs is loaded.
    /// </summary>
    public virtual ObservableCollection<RSCDTO>? RSCs { get; set; }
    public virtual ObservableCollection<PointOfSaleSystem> POSs { get; set; } = [];

    private string storeNumber = string.Empty;
    public virtual string StoreNumber
    {
        get => storeNumber;
        set
        {
            storeNumber = value;
            // An edit voids any earlier verification, so saving stays disabled until the
            // timer-driven check succeeds again.
            StoreIsValid = false;
            _typingTimer.Stop();
            _typingTimer.Start();
            // CanSaveAndRetry is raised too, so bound command states re-evaluate after the change.
            this.RaisePropertiesChanged(nameof(StoreNumber), nameof(CanSaveAndRetry));
        }
    }

    private VendorDTO? vendorSelected;
    public virtual VendorDTO? VendorSelected
    {
        get => vendorSelected;
        set
        {
            vendorSelected = value;
            // A null vendor leaves RSCs at the previous filtered list. For example, VendorID 7
            // keeps only RSC entries with VendorID 7. RSCSelected is not cleared here.
            if (vendorSelected != null && AllRscs != null)
            {
                RSCs = new ObservableCollection<RSCDTO>(AllRscs.Where(x => x.VendorID == vendorSelected.VendorID));
            }
            StoreIsValid = false;
            _typingTimer.Stop();
            _typingTimer.Start();
            this.RaisePropertiesChanged(nameof(VendorSelected), nameof(RSCs), nameof(CanSaveAndRetry));
        }
    }

    private RSCDTO? rSCSelected;
    public virtual RSCDTO? RSCSelected
    {
        get => rSCSelected;
        set
        {
            rSCSelected = value;
            this.RaisePropertiesChanged(nameof(RSCSelected), nameof(CanSaveAndRetry));
        }
    }

    private PointOfSaleSystem? pOSSelected;
    public virtual PointOfSaleSystem? POSSelected
    {
        get => pOSSelected;
        set
        {
            pOSSelected = value;
            this.RaisePropertiesChanged(nameof(POSSelected), nameof(CanSaveAndRetry));
        }
    }

    /// <summary>
    /// Unfiltered RSC list from the known-list service. It must be loaded before VendorSelected is
    /// set, or no filtering happens.
    /// </summary>
    private List<RSCDTO>? AllRscs;  // Stores full RSC list for filtering

    public LicenseConfigurationViewModel(
        ILogger<LicenseConfigurationViewModel> logger,
        IApiClientService apiClientService,
        ApplicationSettingsService applicationSettingsService,
        ILorraBexKnownListService knownListService)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.knownListService = knownListService;

        _typingTimer = new System.Timers.Timer(1000);
        _typingTimer.Elapsed += async (sender, e) => await OnTypingTimerElapsedAsync(sender, e);
        // Without AutoReset false the timer would fire every second and revalidate repeatedly.
        _typingTimer.AutoReset = false;
    }

    /// <summary>
    /// Same setup as InitializeAsync, but loading is started without waiting. The lists may still
    /// be empty when this returns.
    /// </summary>
    public void Initialize(string errorMessage, LicenseValidationResult validationResult)
    {
        ValidationResult = validationResult;
        ErrorMessage = errorMessage;

        // Maps the failure reason to a title. Any unlisted reason gets the generic title.
        string title = validationResult.FailureReason switch
        {
            LicenseFailureReason.MissingConfiguration => "Configure License Information",
            LicenseFailureReason.InvalidStoreOrVendor => "Verify Store Information",
            LicenseFailureReason.NoLicenseFound => "License Not Found",
            LicenseFailureReason.LicenseExpired => "License Expired",
            _ => "License Validation Failed"
        };

        WindowTitle = title;
        LoadConfiguration();
    }

    /// <summary>
    /// Awaited by the presenter, so the lists and selections are filled before the window is
    /// created.
    /// </summary>
    public async Task InitializeAsync(string errorMessage, LicenseValidationResult validationResult)
    {
        ValidationResult = validationResult;
        ErrorMessage = errorMessage;

        string title = validationResult.FailureReason switch
        {
            LicenseFailureReason.MissingConfiguration => "Configure License Information",
            LicenseFailureReason.InvalidStoreOrVendor => "Verify Store Information",
            LicenseFailureReason.NoLicenseFound => "License Not Found",
            LicenseFailureReason.LicenseExpired => "License Expired",
            _ => "License Validation Failed"
        };

        WindowTitle = title;

        await LoadConfigurationAsync();
    }

    /// <summary>
    /// Fire-and-forget wrapper for Initialize. LoadConfigurationAsync catches its own exceptions.
    /// </summary>
    private async void LoadConfiguration()
    {
        await LoadConfigurationAsync();
    }

    private async Task LoadConfigurationAsync()
    {
        IsLoading = true;
        try
        {
            logger.LogDebug("Loading license configuration data...");

            // Use cached LorraBex data instead of network calls
            Vendors = new ObservableCollection<VendorDTO>(knownListService.Vendors);
            // Assigned before VendorSelected below so that the vendor setter can filter RSCs.
            AllRscs = knownListService.RSCs;

            POSs = new ObservableCollection<PointOfSaleSystem>(PointOfSale.SystemList.OrderBy(x => x.DisplayName));
            // Setting StoreNumber, and VendorSelected below, starts the debounce timer, so the
            // loaded values are validated about a second after loading.
            StoreNumber = applicationSettingsService.PrimaryStore?.StoreNumber ?? applicationSettingsService.StoreNumber;
            StoreName = applicationSettingsService.PrimaryStore?.Name ?? applicationSettingsService.StoreName;

            int? vendorId = applicationSettingsService.PrimaryStore?.VendorId ?? applicationSettingsService.PrimaryVendorId;
            // Falls back to the first vendor when the saved id is not in the list. The result is
            // null only if the list is empty.
            VendorSelected = Vendors.FirstOrDefault(x => x.VendorID == vendorId) ?? Vendors.FirstOrDefault();

            // RSCs was filled by the VendorSelected setter just above. It is null when no vendor
            // could be chosen.
            if (RSCs != null && RSCs.Any())
            {
                string? rsc = applicationSettingsService.PrimaryStore?.RSC ?? applicationSettingsService.RSC;
                RSCSelected = RSCs.FirstOrDefault(x => x.Code == rsc);
            }

            // POS is matched by system type, not by instance, because POSs holds entries from
            // PointOfSale.SystemList.
            if (applicationSettingsService.PointOfSaleSystem != null)
            {
                POSSelected = POSs.FirstOrDefault(x => x.PointOfSaleSystemType == applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemType);
            }

            // Error flags come from the validation result passed in, not from the loaded values.
            UpdateValidationState();
            await Task.Delay(50);

            logger.LogDebug("License configuration data loaded successfully. Vendors: {VendorCount}, POSs: {POSCount}",
                Vendors?.Count ?? 0, POSs?.Count ?? 0);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading configuration");
            StatusMessage = "Error loading configuration data";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void UpdateValidationState()
    {
        // With no validation result, the error flags keep their current values.
        if (ValidationResult == null) return;

        StoreNumberHasError = ValidationResult.StoreNumberMissing;
        VendorHasError = ValidationResult.VendorIdMissing;
        RSCHasError = ValidationResult.RSCMissing;
        POSHasError = ValidationResult.POSMissing;
    }

    private async Task OnTypingTimerElapsedAsync(object? sender, ElapsedEventArgs e)
    {
        await ValidateStoreAsync();
    }

    private async Task ValidateStoreAsync()
    {
        // An empty store number or no vendor skips the service call and leaves the store
        // unverified.
        if (string.IsNullOrEmpty(StoreNumber) || VendorSelected == null)
        {
            StoreIsValid = false;
            return;
        }

        IsValidating = true;
        StatusMessage = "Validating store information...";

        try
        {
            // A vendor without an id is sent as 0, and a missing RSC as an empty string. The
            // boolean result alone decides validity.
            var result = await applicationSettingsService.UpdatePrimaryStoreAsync(StoreNumber, VendorSelected.VendorID.GetValueOrDefault(), RSCSelected?.Code ?? string.Empty);
            if(result)
            {
                StoreIsValid = true;
                StoreName = applicationSettingsService.PrimaryStore?.Name ?? string.Empty;
                StatusMessage = $"✓ Store verified: {StoreName}";

                StoreNumberHasError = false;
                VendorHasError = false;

                // Set RSC from validated store
                if (!string.IsNullOrEmpty(applicationSettingsService.RSC) && RSCs != null)
                {
                    RSCSelected = RSCs.FirstOrDefault(x => x.Code == applicationSettingsService.RSC);
                }
            }
            else
            {
                StoreIsValid = false;
                StatusMessage = "⚠ Store not found - please verify Store Number and Vendor";
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error validating store");
            StoreIsValid = false;
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsValidating = false;
        }
    }

    /// <summary>
    /// RSC is not required, and a POS whose type is None counts as not chosen.
    /// </summary>
    public bool CanSaveAndRetry() =>
        !string.IsNullOrEmpty(StoreNumber) &&
        VendorSelected != null &&
        POSSelected != null &&
        POSSelected.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.None &&
        StoreIsValid;

    /// <summary>
    /// Nothing is written here. Validation already passed the store to the settings service. The
    /// method only sets ShouldRetry, keeps the status visible for 500 ms, and closes the window.
    /// </summary>
    public async void SaveAndRetryAsync()
    {
        if (!CanSaveAndRetry()) return;

        IsSaving = true;
        StatusMessage = "Saving configuration...";
        try
        {
            ShouldRetry = true;
            StatusMessage = "Configuration saved. Retrying license validation...";
            await Task.Delay(500);
            // With no window service available, the window stays open even though ShouldRetry is
            // already true.
            CurrentWindowService?.Close();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving configuration");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }

    public void Cancel()
    {
        // The presenter then returns false and no retry happens.
        ShouldRetry = false;
        CurrentWindowService?.Close();
    }

    public void ContactSupport()
    {
        try
        {
            // The subject and body are URI-escaped so that spaces, newlines and ampersands survive
            // in the mailto query string.
            string subject = Uri.EscapeDataString($"License Issue - Store {StoreNumber}");
            string body = Uri.EscapeDataString($@"
Store Number: {StoreNumber}
Vendor: {VendorSelected?.Name}
RSC: {RSCSelected?.Code}
Error: {ErrorMessage}

Please help me resolve this licensing issue.
");

            string mailto = $"mailto:support@lorrabex.com?subject={subject}&body={body}";
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = mailto,
                UseShellExecute = true
            };
            // Shell execute hands the mailto URI to the system's default mail handler. A failure
            // is only logged.
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error opening email client");
        }
    }

    public DevExpress.Mvvm.IDocumentOwner? DocumentOwner { get; set; }
    public virtual object? Title => WindowTitle;
    /// <summary>
    /// Resolved on each access, so it is null until the view attaches the service.
    /// </summary>
    protected ICurrentWindowService? CurrentWindowService => this.GetService<ICurrentWindowService>();

    /// <summary>
    /// Does not set e.Cancel, so closing is never blocked.
    /// </summary>
    public void OnClose(CancelEventArgs e)
    {
        // No cleanup needed
    }

    public void OnDestroy()
    {
    }
}
