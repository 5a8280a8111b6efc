/*
 * Contract for running a licence check and alerting on failure.
 */
namespace AlveTro.ComponentLicensing;

public interface ILicenseChecker
{
    Task<LicenseCheckResult> ValidateAndNotifyAsync(
        string licenseName,
        Func<string?> validationFunc
    );
}
