namespace AlveTro.Models.DRAVEZA;

/// <summary>
/// The specific failure modes from the DRAVEZA mailbox probe.
/// </summary>
public enum DRAVEZAMailboxFailureKind
{
    /// <summary>
    /// No mailbox or file was chosen, so the probe never ran. This is the first member and so the
    /// default value.
    /// </summary>
    NothingSelected,

    /// <summary>Transient connection problem: proxy refused, session could not load, or mailbox root unreachable.</summary>
    Connection,

    /// <summary>Signed in, and the mailbox could be examined, but it doesn't actually contain the expected file.</summary>
    FileNotInMailbox,

    /// <summary>Some files transferred but not all - a download/transfer problem, not a missing file or a connection problem.</summary>
    TransferIncomplete
}
