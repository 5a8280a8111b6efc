using System;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// A freshly-issued (or freshly-rotated) SAS URI for a single resumable
    /// upload, plus the server clock at issue time.
    /// </summary>
    /// <param name="BlobUri">The full SAS URI.</param>
    /// <param name="ExpiresAtUtc">When this SAS becomes invalid.</param>
    /// <param name="ServerUtcNow">Server wall-clock at issue time.</param>
    public sealed record BlobSasLease(Uri BlobUri, DateTime ExpiresAtUtc, DateTime ServerUtcNow);
}
