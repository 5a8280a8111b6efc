/*
 * Signs and checks a LicenseValidationState. CreateSignature and VerifySignature work on a state's
 * signature, ValidateOffline and CheckClockIntegrity judge a state, and two update methods return
 * a state after online validation against server time or after an application start.
 */
using System;
using System.Security.Cryptography;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Startup.Services;

public interface ILicenseIntegrityService
{
    string CreateSignature(LicenseValidationState state);
    bool VerifySignature(LicenseValidationState state);
    OfflineValidationResult ValidateOffline(LicenseValidationState state, ApplicationLicenseSettings license);
    LicenseValidationState UpdateAfterOnlineValidation(LicenseValidationState currentState, ApplicationLicenseSettings license, DateTime serverTime);
    ClockIntegrityResult CheckClockIntegrity(LicenseValidationState state);
    LicenseValidationState UpdateLastApplicationStart(LicenseValidationState state);
}
