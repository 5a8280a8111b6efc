namespace AlveTro.Common.Models.Support;

/// <summary>
/// How a submission classifies one attachment it is about to accept.
/// </summary>
public enum IssueAttachmentClassification
{
    /// <summary>
    /// Other is the default classification for an attachment that is neither a backup nor a log.
    /// </summary>
    Other,

    DatabaseBackup,

    LogFile,
    Database = DatabaseBackup,
    Log = LogFile,
}
