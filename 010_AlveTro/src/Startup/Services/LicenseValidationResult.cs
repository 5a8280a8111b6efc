/*
 * Holds the outcome of a license check and turns it into text for the user. Static factory methods
 * set IsValid, FailureReason and the extra fields each case needs. GetUserFriendlyMessage maps the
 * result to one message, with GetMissingConfigurationDetails filling in the missing-configuration
 * case. Store-identity contradictions carry their own composed message and suggested corrections.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Startup.Services;

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public LicenseFailureReason FailureReason { get; set; }
    public string? ErrorMessage { get; set; }
    public SoftwareLicenseDetailModelDTO? LicenseDetails { get; set; }
    
    // Additional info for specific failure cases
    public bool StoreNumberMissing { get; set; }
    /// <summary>
    /// These flags only refine MissingConfiguration failures; GetMissingConfigurationDetails reads
    /// the store-number and vendor flags.
    /// </summary>
    public bool VendorIdMissing { get; set; }
    public bool RSCMissing { get; set; }
    public bool POSMissing { get; set; }
    
    // Offline-specific info
    public bool IsOfflineValidation { get; set; }
    /// <summary>
    /// This only has meaning when IsOfflineValidation is true, and it appears in the offline
    /// success message.
    /// </summary>
    public int OfflineGraceDaysRemaining { get; set; }

    /// <summary>
    ///     The correct value for Settings.StoreNumber when the failure is
    ///     LicenseFailureReason.StoreIdentityContradictsDatabase: the StoreNumber the license says this database belongs
    ///     to. Populated only in that case.
    /// </summary>
    public string? SuggestedStoreNumber { get; set; }

    /// <summary>
    ///     The correct value for Settings.VendorID when the failure is
    ///     LicenseFailureReason.StoreIdentityContradictsDatabase: the vendor the license says this database belongs to.
    ///     Populated only in that case.
    /// </summary>
    public int SuggestedVendorId { get; set; }

    /// <summary>
    /// FailureReason is set to None explicitly, and GetUserFriendlyMessage maps None to the plain
    /// validity message.
    /// </summary>
    public static LicenseValidationResult Success(SoftwareLicenseDetailModelDTO license)
    {
        return new LicenseValidationResult
        {
            IsValid = true,
            LicenseDetails = license,
            FailureReason = LicenseFailureReason.None
        };
    }

    /// <summary>
    /// Offline success also sets IsOfflineValidation, so GetUserFriendlyMessage adds the remaining
    /// grace days to the message.
    /// </summary>
    public static LicenseValidationResult SuccessOffline(SoftwareLicenseDetailModelDTO license, int graceDaysRemaining)
    {
        return new LicenseValidationResult
        {
            IsValid = true,
            LicenseDetails = license,
            FailureReason = LicenseFailureReason.None,
            IsOfflineValidation = true,
            OfflineGraceDaysRemaining = graceDaysRemaining
        };
    }

    /// <summary>
    /// This failure carries no license details, so any expiration date in its message comes out
    /// empty.
    /// </summary>
    public static LicenseValidationResult Fail(LicenseFailureReason reason, string errorMessage)
    {
        return new LicenseValidationResult
        {
            IsValid = false,
            FailureReason = reason,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// Keeps the license details with the failure, which the expired-license message needs in order
    /// to show the expiration date.
    /// </summary>
    public static LicenseValidationResult Fail(LicenseFailureReason reason, string errorMessage, SoftwareLicenseDetailModelDTO? license)
    {
        return new LicenseValidationResult
        {
            IsValid = false,
            FailureReason = reason,
            ErrorMessage = errorMessage,
            LicenseDetails = license
        };
    }

    /// <summary>
    /// Both missing-configuration failures share the same reason code and differ only in the flag
    /// they set.
    /// </summary>
    public static LicenseValidationResult FailMissingStoreNumber()
    {
        return new LicenseValidationResult
        {
            IsValid = false,
            FailureReason = LicenseFailureReason.MissingConfiguration,
            ErrorMessage = "Store number not configured",
            StoreNumberMissing = true
        };
    }

    public static LicenseValidationResult FailMissingVendor()
    {
        return new LicenseValidationResult
        {
            IsValid = false,
            FailureReason = LicenseFailureReason.MissingConfiguration,
            ErrorMessage = "Vendor not configured",
            VendorIdMissing = true
        };
    }

    /// <summary>
    ///     Creates a StoreIdentityContradictsDatabase failure that names BOTH sides with readable display names — the
    ///     configured claim from the Settings row, and what is actually in the wired-up database — plus the corrected
    ///     values to apply, so the startup dialog can show "your settings say X, but this database is for Y" instead of
    ///     just repeating the not-found message with a Validate button.
    /// </summary>
    public static LicenseValidationResult FailIdentityContradictsDatabase(
        string configuredStoreNumber,
        VendorTypeEnum configuredVendor,
        string databaseStoreNumber,
        VendorTypeEnum databaseVendor)
    {
        // The suggested store number is trimmed, or null when the database value is blank; the
        // suggested vendor is the enum's numeric value.
        return new LicenseValidationResult
        {
            IsValid = false,
            FailureReason = LicenseFailureReason.StoreIdentityContradictsDatabase,
            ErrorMessage = $"Your store settings say {DescribeStore(configuredVendor, configuredStoreNumber)}, but this " +
                           $"database was set up for {DescribeStore(databaseVendor, databaseStoreNumber)}. Confirm your " +
                           "store below and click Validate.",
            SuggestedStoreNumber = string.IsNullOrWhiteSpace(databaseStoreNumber)
                ? null
                : databaseStoreNumber.Trim(),
            SuggestedVendorId = (int)databaseVendor
        };
    }

    /// <summary>
    /// Maps some enum members to display names and falls back to the member name for the rest; a
    /// blank store number gives the vendor name alone.
    /// </summary>
    private static string DescribeStore(VendorTypeEnum vendor, string? storeNumber)
    {
        var vendorName = vendor switch
        {
            VendorTypeEnum.Sybefen => "VelleRex",
            VendorTypeEnum.ObriTo => "ObriTo",
            VendorTypeEnum.TorlaTec => "Do it Best",
            VendorTypeEnum.EmeryJensen => "Emery Jensen",
            VendorTypeEnum.UnitedHardware => "United Hardware",
            _ => vendor.ToString(),
        };
        // Example: Sybefen with " 123 " gives "VelleRex store 123".
        return string.IsNullOrWhiteSpace(storeNumber) ? vendorName : $"{vendorName} store {storeNumber.Trim()}";
    }

    public string GetUserFriendlyMessage()
    {
        // The contradiction message is returned as-is because it already names both sides. An
        // empty one falls through to the switch, where this reason reaches the default branch.
        if (FailureReason == LicenseFailureReason.StoreIdentityContradictsDatabase
            && !string.IsNullOrEmpty(ErrorMessage))
        {
            return ErrorMessage;
        }

        // Offline success is checked before the switch, because an offline result also has reason
        // None and would otherwise get the online wording.
        if (IsOfflineValidation && IsValid)
        {
            // A null LicenseDetails leaves the date slot empty instead of throwing.
            return $"License valid until {LicenseDetails?.ExpirationDate:MM/dd/yyyy} (Offline mode - {OfflineGraceDaysRemaining} days remaining)";
        }

        // Reasons without their own case fall to the last branch, which appends ErrorMessage.
        return FailureReason switch
        {
            LicenseFailureReason.None => $"License valid until {LicenseDetails?.ExpirationDate:MM/dd/yyyy}",
            
            LicenseFailureReason.NoInternetConnection => 
                "Cannot validate license - no internet connection available.",
            
            LicenseFailureReason.MissingConfiguration => 
                "License validation failed - required configuration is missing. " + GetMissingConfigurationDetails(),
            
            LicenseFailureReason.InvalidStoreOrVendor => 
                "The Store Number and Vendor combination is not recognized. Please verify your store information.",
            
            LicenseFailureReason.NoLicenseFound => 
                "No license was found for this store. Please contact LorraBex support.",
            
            LicenseFailureReason.LicenseExpired => 
                $"Your license expired on {LicenseDetails?.ExpirationDate:MM/dd/yyyy}. Please contact LorraBex support to renew.",
            
            LicenseFailureReason.InvalidLicenseState => 
                "Your license is not in a valid state. " + ErrorMessage,
            
            LicenseFailureReason.ApiError => 
                "Unable to connect to the Management service. Please retry.",
            
            LicenseFailureReason.TamperingDetected =>
                "License data integrity check failed. Please connect to the internet to revalidate your license.",
            
            LicenseFailureReason.ClockManipulationDetected =>
                "System clock integrity check failed. Please ensure your system time is correct and connect to the internet.",
            
            LicenseFailureReason.OfflineGracePeriodExpired =>
                "Offline grace period has expired. Please connect to the internet to revalidate your license.",
            
            LicenseFailureReason.LicenseMismatch =>
                "License configuration has changed. Please connect to the internet to revalidate your license.",
            
            _ => "License validation failed: " + ErrorMessage
        };
    }

    public string GetMissingConfigurationDetails()
    {
        var missing = new List<string>();
        if (StoreNumberMissing) missing.Add("Store Number");
        if (VendorIdMissing) missing.Add("Vendor");
        
        // A MissingConfiguration failure built through Fail instead of the two dedicated factories
        // has neither flag set and reports "Unknown configuration issue."; with both flags set the
        // text is "Missing: Store Number, Vendor".
        return missing.Count > 0 
            ? $"Missing: {string.Join(", ", missing)}" 
            : "Unknown configuration issue.";
    }
}
