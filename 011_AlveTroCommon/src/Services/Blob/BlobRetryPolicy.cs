namespace AlveTro.Common.Services.Blob;

/// <summary>
/// Classifies an Azure Storage failure as worth re-sending (maybe with a fresh token) or as a
/// hard stop. Pure logic so it is testable without a storage account.
///
///  - 403, <c>AuthenticationFailed</c>, <c>AuthorizationPermissionMismatch</c> -> renew the SAS.
///  - <c>ContainerNotFound</c>, <c>InvalidBlockList</c>, <c>InvalidBlobOrBlock</c> -> fatal.
///  - 0 (network) / 408 / 429 / >= 500 -> retry with backoff.
///  - Any other 4xx -> fatal, because re-sending the SAME bytes cannot help.
/// </summary>
public static class BlobRetryPolicy
{
    /// <summary>Minimum interval between two SAS renewals.</summary>
    public static readonly TimeSpan MinTimeBetweenRenewals = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    /// <summary>Ceiling on attempts for any single block.</summary>
    public const int MaxAttemptsPerBlock = 8;

    /// <summary>
    /// Ceiling on SAS renewals for the entire upload - <em>not</em> per block.
    /// </summary>
    public const int MaxRenewalsPerUpload = 30;

    public static BlobRetryAction Classify(int status, string? azureErrorCode)
    {
        // Auth checks run first, so a 403 or auth code always renews the token even when another
        // branch would also match.
        if (status == 403
            || string.Equals(azureErrorCode, "AuthenticationFailed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(azureErrorCode, "AuthorizationPermissionMismatch", StringComparison.OrdinalIgnoreCase))
        {
            return BlobRetryAction.RenewSas;
        }

        // These codes are fatal even when they arrive with a 5xx status, because they are tested
        // before the status ranges.
        if (string.Equals(azureErrorCode, "ContainerNotFound", StringComparison.OrdinalIgnoreCase)
            || string.Equals(azureErrorCode, "InvalidBlockList", StringComparison.OrdinalIgnoreCase)
            || string.Equals(azureErrorCode, "InvalidBlobOrBlock", StringComparison.OrdinalIgnoreCase))
        {
            return BlobRetryAction.Fatal;
        }

        // Status 0 means no HTTP response was received at all, so the request is sent again.
        if (status == 0)
        {
            return BlobRetryAction.Retry;
        }

        if (status == 408 || status == 429 || status >= 500)
        {
            return BlobRetryAction.Retry;
        }

        return BlobRetryAction.Fatal;
    }

    /// <summary>
    /// Backoff before attempt <paramref name="attempt"/> (0-based): 2, 4, 8, 16, 32s, then a flat
    /// 60s, each stretched by up to 25% random jitter.
    /// </summary>
    public static TimeSpan BackoffFor(int attempt, Random rng)
    {
        ArgumentNullException.ThrowIfNull(rng);

        if (attempt < 0)
        {
            attempt = 0;
        }

        // Capping the shift at 5 keeps Math.Pow small for huge attempt counts; attempt 5 gives
        // 64s, which the clamp below cuts to 60s.
        int shift = Math.Min(attempt, 5);
        double seconds = 2.0 * Math.Pow(2.0, shift);
        if (seconds > MaxBackoff.TotalSeconds)
        {
            seconds = MaxBackoff.TotalSeconds;
        }

        // Jitter, clamped again after the scale.
        return TimeSpan.FromSeconds(Math.Min(seconds * (1.0 + (rng.NextDouble() * 0.25)), MaxBackoff.TotalSeconds * 1.25));
    }
}
