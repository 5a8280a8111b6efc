/*
 * Loads a vendor list, then checks a store number against a license service and exposes the
 * outcome as bindable state. LoadVendors fills Vendors. VerifyStore takes SelectedVendor and
 * StoreNumberText, maps the vendor to a numeric id, fetches LicenseDetail, and sets StatusText,
 * IsVerified and CanContinue. IsLoading is shared by both commands and gates CanVerifyStore, so
 * verification cannot start while a call is running.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.DTO;
using Microsoft.Extensions.Logging;
using AlveTro.DiagnosticTool.Models;
using AlveTro.DiagnosticTool.Services;

namespace AlveTro.DiagnosticTool.ViewModels;

/// <summary>
/// The DevExpress POCO attribute makes the virtual properties raise change notifications and turns
/// [Command] methods into bindable commands.
/// </summary>
[POCOViewModel]
public class StoreIdentityViewModel
{
    private readonly DiagnosticApiClient _apiClient;
    private readonly ILogger<StoreIdentityViewModel> _logger;

    public virtual ObservableCollection<VendorOption> Vendors { get; set; } = new();
    public virtual VendorOption? SelectedVendor { get; set; }
    public virtual string StoreNumberText { get; set; } = string.Empty;
    public virtual bool IsVerified { get; set; }
    public virtual string StatusText { get; set; } = string.Empty;
    public virtual bool IsLoading { get; set; }
    public virtual bool CanContinue { get; set; }

    /// <summary>License details from API.</summary>
    public SoftwareLicenseDetailModelDTO? LicenseDetail { get; private set; }

    public StoreIdentityViewModel(
        DiagnosticApiClient apiClient,
        ILogger<StoreIdentityViewModel> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    [Command]
    public async Task LoadVendors()
    {
        IsLoading = true;
        try
        {
            var vendors = await _apiClient.GetVendorsAsync();
            // Clearing in place keeps the bound collection instance; if the fetch throws, Clear is
            // never reached and the previous list stays.
            Vendors.Clear();
            foreach (var v in vendors)
                Vendors.Add(v);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load vendors");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [Command]
    public async Task VerifyStore()
    {
        // Mirrors CanVerifyStore so a direct call with incomplete input does nothing.
        if (SelectedVendor == null || string.IsNullOrWhiteSpace(StoreNumberText))
            return;

        IsLoading = true;
        StatusText = "Verifying...";
        // Reset before the call so an earlier success cannot leave Continue enabled while this
        // check runs or after it fails.
        IsVerified = false;
        CanContinue = false;

        try
        {
            int vendorId = VendorStringToInt(SelectedVendor.Id);
            LicenseDetail = await _apiClient.GetLicenseAsync(StoreNumberText.Trim(), vendorId);

            // Matches a non-null result whose ErrorText is null or empty; an expired license still
            // lands here, shown as "Expired" with IsVerified and CanContinue left false.
            if (LicenseDetail is { ErrorText: null or "" })
            {
                var status = LicenseDetail.IsValid ? "Licensed" : "Expired";
                var expDate = LicenseDetail.ExpirationDate.ToString("MMM d, yyyy");
                StatusText = $"✓ Store {LicenseDetail.StoreNumber} ({SelectedVendor.Name}) — {status} | Expires {expDate} | {LicenseDetail.StoreCount:N0} stores";
                IsVerified = LicenseDetail.IsValid;
                CanContinue = LicenseDetail.IsValid;
            }
            else
            {
                // A null result falls back to "Store not found".
                var error = LicenseDetail?.ErrorText ?? "Store not found";
                StatusText = $"⚠ {error}";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Verification failed: {ex.Message}";
            _logger.LogWarning(ex, "Store verification failed");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// DevExpress pairs this with the VerifyStore command by name as its can-execute check.
    /// </summary>
    public bool CanVerifyStore() => !IsLoading && SelectedVendor != null && !string.IsNullOrWhiteSpace(StoreNumberText);

    /// <summary>Maps vendor string ID to int for the FoundationAPI vendor parameter.
    /// Desktop uses int: 1=Sybefen, 3=TorlaTec, 4=Orgill, 10=UnitedHardware, 11=EmeryJensen.</summary>
    private static int VendorStringToInt(string vendorId) => vendorId switch
    {
        "VelleRex" or "SYBEFEN" => 1,
        "DRAVEZA" or "TorlaTec" => 3,
        "ORG" or "Orgill" => 4,
        "UnitedHardware" or "UH" => 10,
        "EmeryJensen" or "EJ" => 11,
        _ => 0, // Unknown
    };
}
