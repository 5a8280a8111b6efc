/*
 * Immutable result of a blob upload: counts of transferred, resumed, staged and skipped work, plus
 * a classification of any failure.
 */
namespace AlveTro.Common.Models.DTO
{
    public sealed record BlobUploadOutcome(
        bool Success,
        string BlobName,
        long BytesTransferred,
        long BytesResumed,
        int BlocksStaged,
        int BlocksSkipped,
        BlobUploadFailureKind FailureKind,
        int? AzureStatus = null,
        string AzureErrorCode = null,
        string ErrorMessage = null
    )
    {
        /// <summary>
        /// True only for failed uploads that were cancelled, denied by SAS, or transient.
        /// </summary>
        public bool IsResumable => !Success &&
            (FailureKind == BlobUploadFailureKind.Cancelled ||
            FailureKind == BlobUploadFailureKind.SasDenied ||
            FailureKind == BlobUploadFailureKind.Transient);
    }
}
