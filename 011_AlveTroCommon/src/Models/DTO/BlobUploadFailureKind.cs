namespace AlveTro.Common.Models.DTO;

/// <summary>
/// Why one publish attempt stopped.
/// </summary>
public enum BlobUploadFailureKind
{
    /// <summary>
    /// None means the attempt did not stop for a failure.
    /// </summary>
    None,
    Cancelled,
    SasDenied,
    Transient,
    Fatal,
    ChecksumMismatch,
    LengthMismatch,
    // Other names callers use for the same two failures.
    SizeMismatch = LengthMismatch,
    TransportFailure = Transient,
}
