namespace AlveTro.Startup.Services;

/// <summary>
/// Why licence validation failed. The caller chooses its message and next step from this value.
/// </summary>
public enum LicenseFailureReason
{
    None,
    NoInternetConnection,
    MissingConfiguration,
    InvalidStoreOrVendor,
    NoLicenseFound,
    LicenseExpired,
    InvalidLicenseState,
    ApiError,
    TamperingDetected,
    ClockManipulationDetected,
    OfflineGracePeriodExpired,
    LicenseMismatch,
    /// <summary>
    /// The Global Database already holds a store number that differs from this
    /// computer's current store id - a sub-store is running under a main-store id
    /// (business logic 1.3.18.5.4.1).
    /// </summary>
    StoreIdentityContradictsDatabase
}
