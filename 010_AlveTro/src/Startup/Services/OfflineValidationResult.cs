/*
 * Carries the outcome of an offline license check. All properties have private setters, so their
 * values come from the static factories. Valid is the only factory that sets IsValid true and
 * fills GracePeriodDaysRemaining. Each failure factory pairs one FailureReason with a fixed or
 * interpolated Message and leaves the day count at zero. ExpirationDate is set only by
 * LicenseExpired and stays null for every other result.
 */
namespace AlveTro.Startup.Services;

/// <summary>
/// Result of an offline license validation attempt.
/// </summary>
public class OfflineValidationResult
{
    /// <summary>
    /// True if the license is valid for offline use.
    /// </summary>
    public bool IsValid { get; private set; }

    /// <summary>
    /// Reason for validation failure (if any).
    /// </summary>
    public OfflineValidationFailureReason FailureReason { get; private set; }

    /// <summary>
    /// Human-readable error message describing the failure.
    /// </summary>
    public string Message { get; private set; } = string.Empty;

    /// <summary>
    /// Number of days remaining in the grace period (valid results only).
    /// </summary>
    public int GracePeriodDaysRemaining { get; private set; }

    /// <summary>
    /// License expiration date (if applicable).
    /// </summary>
    public DateTime? ExpirationDate { get; private set; }

    // Factory methods for clear result creation

    public static OfflineValidationResult Valid(int daysRemaining) =>
        new OfflineValidationResult
        {
            IsValid = true,
            FailureReason = OfflineValidationFailureReason.None,
            GracePeriodDaysRemaining = daysRemaining,
            Message = $"License valid offline. {daysRemaining} days remaining before online validation required."
        };

    /// <summary>
    /// No details are taken here, so the FailureReason and a fixed message are the only data this
    /// result carries.
    /// </summary>
    public static OfflineValidationResult TamperingDetected() =>
        new OfflineValidationResult
        {
            IsValid = false,
            FailureReason = OfflineValidationFailureReason.TamperingDetected,
            Message = "License data integrity check failed. Please connect to the internet to revalidate."
        };

    /// <summary>
    /// The caller's details text follows the fixed sentence and a single space, so empty details
    /// leave a trailing space in Message.
    /// </summary>
    public static OfflineValidationResult ClockManipulationDetected(string details) =>
        new OfflineValidationResult
        {
            IsValid = false,
            FailureReason = OfflineValidationFailureReason.ClockManipulation,
            Message = $"System clock integrity check failed. {details}"
        };

    /// <summary>
    /// The date is also stored in ExpirationDate. The "/" in the MM/dd/yyyy format is replaced by
    /// the current culture's date separator, so the rendered text varies with culture.
    /// </summary>
    public static OfflineValidationResult LicenseExpired(DateTime expirationDate) =>
        new OfflineValidationResult
        {
            IsValid = false,
            FailureReason = OfflineValidationFailureReason.LicenseExpired,
            ExpirationDate = expirationDate,
            Message = $"License expired on {expirationDate:MM/dd/yyyy}."
        };

    /// <summary>
    /// The lastValidation and daysSince values appear only inside Message. No property keeps them,
    /// and ExpirationDate stays null for this reason.
    /// </summary>
    public static OfflineValidationResult GracePeriodExpired(DateTime lastValidation, int daysSince) =>
        new OfflineValidationResult
        {
            IsValid = false,
            FailureReason = OfflineValidationFailureReason.GracePeriodExpired,
            Message = $"Offline grace period expired. Last online validation was {daysSince} days ago on {lastValidation:MM/dd/yyyy}. Please connect to the internet."
        };

    /// <summary>
    /// This factory uses a fixed message with no parameters and differs from TamperingDetected only
    /// in its FailureReason and wording.
    /// </summary>
    public static OfflineValidationResult LicenseMismatch() =>
        new OfflineValidationResult
        {
            IsValid = false,
            FailureReason = OfflineValidationFailureReason.LicenseMismatch,
            Message = "License configuration has changed. Please connect to the internet to revalidate."
        };

    /// <summary>
    /// This factory uses a fixed message with no parameters for the case where no earlier
    /// validation state exists.
    /// </summary>
    public static OfflineValidationResult NoValidationState() =>
        new OfflineValidationResult
        {
            IsValid = false,
            FailureReason = OfflineValidationFailureReason.NoValidationState,
            Message = "No previous validation found. Please connect to the internet to validate your license."
        };
}
