/*
 * Immutable snapshot of an upload's phase, byte and block counts, throughput, remaining-time
 * estimate, attempt number and message.
 */
using System;

namespace AlveTro.Common.Models.DTO
{
    public sealed record BlobUploadProgress(
        BlobUploadPhase Phase,
        long BytesTransferred,
        long TotalBytes,
        int BlocksCompleted,
        int TotalBlocks,
        long BytesResumed,
        double BytesPerSecond,
        TimeSpan? EstimatedRemaining,
        int AttemptNumber,
        string Message
    );
}
