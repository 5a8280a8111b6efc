using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DTO;

/// <summary>
/// How far a published upload has been carried.
/// </summary>
public enum BlobUploadPhase
{
    /// <summary>
    /// Members are in the order the stages run, with Failed placed after Done.
    /// </summary>
    Preparing,

    Scanning,

    Staging,

    Committing,

    Verifying,

    Registering,

    Done,
    Failed,
    // Other names callers use: a finished upload, and the staging of its blocks.
    Completed = Done,
    Transferring = Staging,
    Uploaded = Failed + 1,
}
