using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Inputs for one resumable, block-blob upload.
    /// </summary>
    public sealed class ResumableUploadRequest
    {
        /// <summary>Local file path on the client.</summary>
        public required string FilePath { get; init; }

        /// <summary>SAS URI for the destination block blob.</summary>
        public required Uri BlobUri { get; init; }

        /// <summary>Name of the destination blob.</summary>
        public required string BlobName { get; init; }

        /// <summary>
        /// Per-upload session tag. Pass <see cref="string.Empty"/> on
        /// download-only call sites.
        /// </summary>
        public required string UploadTag { get; init; }

        /// <summary>Block size in bytes.</summary>
        public long BlockSizeBytes { get; init; }

        /// <summary>Concurrent in-flight <c>PutBlock</c> calls.</summary>
        public int MaxConcurrency { get; init; } = 4;

        /// <summary>Content type to set on the final committed blob.</summary>
        public string? ContentType { get; init; }

        /// <summary>
        /// Checksum each block before PutBlock so a corrupted block can be
        /// retried on its own.
        /// </summary>
        public bool ComputeBlockChecksums { get; init; } = true;

        /// <summary>
        /// When the current SAS expires.
        /// </summary>
        public DateTime? SasExpiresAtUtc { get; init; }

        /// <summary>
        /// Server wall-clock at the time the SAS was issued.
        /// </summary>
        public DateTime? ServerUtcNowAtIssue { get; init; }

        /// <summary>
        /// Optional callback to renew an expiring SAS mid-upload. The returned
        /// <see cref="BlobSasLease"/> carries a rotated <c>BlobUri</c> and its
        /// <see cref="BlobSasLease.ExpiresAtUtc"/>.
        /// </summary>
        public Func<CancellationToken, Task<BlobSasLease>>? RenewSasAsync { get; init; }
    }
}
