/*
 * Reasons offline license validation can fail; None is the zero default.
 */
namespace AlveTro.Startup.Services;

public enum OfflineValidationFailureReason
{
    None,
    TamperingDetected,
    ClockManipulation,
    LicenseExpired,
    GracePeriodExpired,
    LicenseMismatch,
    NoValidationState
}
