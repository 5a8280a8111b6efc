/*
 * Signs, verifies and checks a cached license validation state so the license can be judged
 * without reaching the server. Each state is signed with HMAC-SHA256 over a pipe-joined string of
 * its fields, using a key obtained once in the constructor. UpdateAfterOnlineValidation and
 * UpdateLastApplicationStart build a fresh state and sign it last, and ValidateOffline recomputes
 * that signature before using any field. ValidateOffline then runs the clock, expiration,
 * grace-period and store/vendor checks in a fixed order and returns at the first failure. Apart
 * from the key, no state is kept between calls.
 */
using System.Security.Cryptography;
using System.Text;
using AlveTro.Common.Enums;
using AlveTro.Common.JsonConverters;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.Services;

/// <summary>
///     Handles license validation state file integrity and offline validation logic
/// </summary>
public class LicenseIntegrityService : ILicenseIntegrityService
{
    /// <summary>
    /// Days a signed state stays usable after its last online validation; ValidateOffline fails
    /// past this and otherwise reports the days left.
    /// </summary>
    private const int OfflineGracePeriodDays = 30;
    /// <summary>
    /// Tolerance for CheckClockIntegrity: the current time must be more than this many hours before
    /// a recorded timestamp before the clock counts as rolled back.
    /// </summary>
    private const int MaxClockDriftHours = 24;
    private readonly ILogger<LicenseIntegrityService> _logger;
    private readonly byte[] _hmacKey;

    public LicenseIntegrityService(ILogger<LicenseIntegrityService> logger)
    {
        _logger = logger;
        // The key is read once per instance and reused for every signature, so a state signed
        // under a different key fails VerifySignature.
        _hmacKey = KeyManager.GetOrCreateHmacKey();
    }

    /// <inheritdoc />
    public string CreateSignature(LicenseValidationState state)
    {
        // The canonical string covers every field except HmacSignature itself, so a signed state
        // can be re-signed and compared without clearing the signature first; changing any other
        // field after signing makes verification fail.
        var canonicalString = BuildCanonicalString(state);

        using var hmac = new HMACSHA256(_hmacKey);
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonicalString));
        // HMAC-SHA256 yields 32 bytes, which encode to a 44-character Base64 string.
        return Convert.ToBase64String(hash);
    }

    /// <inheritdoc />
    public bool VerifySignature(LicenseValidationState state)
    {
        // A state that was never signed, or that was stored with an empty signature, is rejected
        // before any hashing.
        if (string.IsNullOrEmpty(state.HmacSignature))
        {
            _logger.LogWarning("Validation state has no HMAC signature");
            return false;
        }

        try
        {
            // Recomputes the signature from the state's current fields, then decodes both
            // signatures back to bytes for the comparison.
            var expectedSignature = CreateSignature(state);
            var expectedHash = Convert.FromBase64String(expectedSignature);
            // A stored value that is not valid Base64 throws a FormatException here, and the catch
            // turns it into a false result.
            var actualHash = Convert.FromBase64String(state.HmacSignature);

            // Use constant-time comparison to prevent timing attacks
            return CryptographicOperations.FixedTimeEquals(expectedHash, actualHash);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error verifying HMAC signature");
            return false;
        }
    }

    /// <inheritdoc />
    public OfflineValidationResult ValidateOffline(
        LicenseValidationState? state,
        ApplicationLicenseSettings? license)
    {
        // Check for no state
        if (state == null)
        {
            _logger.LogWarning("No validation state available for offline validation");
            return OfflineValidationResult.NoValidationState();
        }

        // Verify signature - critical security check
        if (!VerifySignature(state))
        {
            _logger.LogWarning("License validation state signature verification failed - possible tampering");
            // The signature is checked before any field is read, so the clock, expiry and grace
            // checks below only run on values as this service signed them.
            return OfflineValidationResult.TamperingDetected();
        }

        // Check clock integrity
        var clockCheck = CheckClockIntegrity(state);
        // The clock check runs before the offset is applied, because a rolled-back clock would
        // otherwise shrink the elapsed days and stretch the grace period.
        if (!clockCheck.IsValid)
        {
            _logger.LogWarning("Clock manipulation detected: {Reason}", clockCheck.Reason);
            return OfflineValidationResult.ClockManipulationDetected(clockCheck.Reason);
        }

        // Apply server time offset to get estimated current server time
        var estimatedServerTime = DateTime.UtcNow.AddSeconds(-state.ServerTimeOffsetSeconds);

        // Check cached expiration date
        if (state.CachedExpirationDate < estimatedServerTime.Date)
        {
            // The check compares against the date part of the estimated server time, so an
            // expiration at today's midnight still passes and only an earlier day fails. The
            // estimate subtracts the stored offset: if the local clock ran 120 seconds ahead of
            // the server at the last sync, 120 seconds come off the current local time.
            _logger.LogWarning("Cached license expiration date {ExpDate} is in the past", state.CachedExpirationDate);
            return OfflineValidationResult.LicenseExpired(state.CachedExpirationDate);
        }

        // Check grace period
        var daysSinceValidation = (estimatedServerTime - state.LastOnlineValidationUtc).TotalDays;
        // Fractional days count here: 30.5 days fails and is reported as 30, while exactly 30.0
        // days still passes with 0 days remaining.
        if (daysSinceValidation > OfflineGracePeriodDays)
        {
            _logger.LogWarning(
                "Offline grace period expired. Days since last validation: {Days}",
                (int)daysSinceValidation);
            return OfflineValidationResult.GracePeriodExpired(
                state.LastOnlineValidationUtc,
                (int)daysSinceValidation);
        }

        // Verify stored license info matches current license
        if (license != null)
        {
            // An empty stored store number skips this comparison. A null license skips both
            // comparisons, so the state alone can still validate.
            if (!string.IsNullOrEmpty(state.StoreNumber) &&
                state.StoreNumber != license.StoreNumber)
            {
                _logger.LogWarning(
                    "Store number mismatch - validation state: {StateStore}, license: {LicenseStore}",
                    state.StoreNumber, license.StoreNumber);
                return OfflineValidationResult.LicenseMismatch();
            }

            // A stored VendorId of 0 is treated as unset and skips the vendor comparison.
            if (state.VendorId != 0 && state.VendorId != license.VendorID)
            {
                _logger.LogWarning(
                    "Vendor ID mismatch - validation state: {StateVendor}, license: {LicenseVendor}",
                    state.VendorId, license.VendorID);
                return OfflineValidationResult.LicenseMismatch();
            }
        }

        // Elapsed days are truncated here: 10.75 days since validation gives 30 - 10 = 20 days
        // remaining.
        var daysRemaining = OfflineGracePeriodDays - (int)daysSinceValidation;

        _logger.LogInformation(
            "Offline validation successful. {DaysRemaining} days remaining in grace period",
            daysRemaining);

        return OfflineValidationResult.Valid(daysRemaining);
    }

    /// <inheritdoc />
    public ClockIntegrityResult CheckClockIntegrity(LicenseValidationState state)
    {
        var currentTime = DateTime.UtcNow;

        // Check if current time is before last application start (clock rolled back at startup)
        if (state.LastApplicationStartUtc != DateTime.MinValue)
        {
            // Allow some tolerance for timezone differences and small clock drift
            if (currentTime < state.LastApplicationStartUtc.AddHours(-MaxClockDriftHours))
            {
                // This branch runs only when a start time was recorded, since DateTime.MinValue
                // marks it unset and MinValue.AddHours(-24) would throw an
                // ArgumentOutOfRangeException. With the 24-hour tolerance, a clock set back 23
                // hours from the last start passes and one set back 25 hours fails.
                return ClockIntegrityResult.Failed(
                    $"System clock appears to have been rolled back. " +
                    $"Current: {currentTime:u}, Last start: {state.LastApplicationStartUtc:u}");
            }
        }

        // Check if current time is before last validation
        if (state.LastOnlineValidationUtc != DateTime.MinValue)
        {
            // The same rule is applied to the last online validation, so a rollback is caught even
            // when no start time was recorded.
            if (currentTime < state.LastOnlineValidationUtc.AddHours(-MaxClockDriftHours))
            {
                return ClockIntegrityResult.Failed(
                    $"System clock appears to have been rolled back before last validation. " +
                    $"Current: {currentTime:u}, Last validation: {state.LastOnlineValidationUtc:u}");
            }
        }

        // A state with neither timestamp set always passes.
        return ClockIntegrityResult.Valid();
    }

    /// <inheritdoc />
    public LicenseValidationState UpdateAfterOnlineValidation(
        LicenseValidationState? currentState,
        ApplicationLicenseSettings license,
        DateTime serverTime)
    {
        var currentTime = DateTime.UtcNow;

        // Calculate server time offset (positive = our clock is ahead, negative = our clock is behind)
        var serverTimeOffsetSeconds = (int)(currentTime - serverTime).TotalSeconds;

        // The offset is truncated to whole seconds: local 12:00:05.9 against server 12:00:00
        // stores 5. The start time is carried over from the previous state, or set to now on a
        // first validation, and the sequence number starts at 1.
        var newState = new LicenseValidationState
        {
            LastOnlineValidationUtc = currentTime,
            LastApplicationStartUtc = currentState?.LastApplicationStartUtc ?? currentTime,
            ValidationSequenceNumber = (currentState?.ValidationSequenceNumber ?? 0) + 1,
            ServerTimeOffsetSeconds = serverTimeOffsetSeconds,
            CachedExpirationDate = license.ExpirationDate,
            StoreNumber = license.StoreNumber ?? string.Empty,
            VendorId = license.VendorID
        };

        // Signing comes after the initializer so the signature covers the final field values,
        // including the empty string that a null store number becomes.
        newState.HmacSignature = CreateSignature(newState);

        // The logged deadline is local now plus the grace period, the same window ValidateOffline
        // enforces.
        _logger.LogInformation(
            "License validation state updated. Sequence: {Seq}, Expiration: {Exp:d}, Next online validation required by: {NextValidation:d}",
            newState.ValidationSequenceNumber,
            newState.CachedExpirationDate,
            currentTime.AddDays(OfflineGracePeriodDays));

        return newState;
    }

    /// <inheritdoc />
    public LicenseValidationState? UpdateLastApplicationStart(LicenseValidationState? state)
    {
        // A null state stays null because there is nothing to stamp or sign.
        if (state == null)
        {
            return null;
        }

        var currentTime = DateTime.UtcNow;

        // Only update if current time is after the last application start
        if (currentTime <= state.LastApplicationStartUtc)
        {
            // The start time only moves forward. An equal or earlier clock returns the same
            // instance unchanged, so the rollback check keeps comparing against the latest start
            // seen.
            _logger.LogDebug("Skipping application start update - current time is not after last start");
            return state;
        }

        // Builds a copy instead of changing the passed state, carrying over every signed field
        // except the start time, and signs the copy below.
        var updatedState = new LicenseValidationState
        {
            LastOnlineValidationUtc = state.LastOnlineValidationUtc,
            LastApplicationStartUtc = currentTime,
            ValidationSequenceNumber = state.ValidationSequenceNumber,
            ServerTimeOffsetSeconds = state.ServerTimeOffsetSeconds,
            CachedExpirationDate = state.CachedExpirationDate,
            StoreNumber = state.StoreNumber,
            VendorId = state.VendorId
        };

        updatedState.HmacSignature = CreateSignature(updatedState);

        return updatedState;
    }

    /// <summary>
    ///     Builds the canonical string for HMAC signing (deterministic ordering)
    /// </summary>
    private static string BuildCanonicalString(LicenseValidationState state)
    {
        // Order matters for HMAC consistency - do not change order without versioning
        return string.Join("|",
            state.LastOnlineValidationUtc.ToString("o"),
            state.LastApplicationStartUtc.ToString("o"),
            state.ValidationSequenceNumber.ToString(),
            state.ServerTimeOffsetSeconds.ToString(),
            state.CachedExpirationDate.ToString("o"),
            state.StoreNumber ?? string.Empty,
            state.VendorId.ToString());
    }
}
