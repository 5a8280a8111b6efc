namespace AlveTro.Common.Models.DRAVEZA;

/// <summary>
/// What a file carrying DRAVEZA data is, decided from its filename.
/// </summary>
public enum DRAVEZAMailboxFileType
{
    /// <summary>
    /// Unknown is the default for a filename that matches none of the known types.
    /// </summary>
    Unknown,

    POSLOAD,

    ORDCNFM,

    RTL_INV,
    None,
    OrderConfirmation,
    POSLoad,
    RTLINV,
}
