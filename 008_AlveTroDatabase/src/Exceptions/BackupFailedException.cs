namespace AlveTro.Database.Services;

/// <summary>
/// Why a database backup did not produce a file. SqlBackupService returns it inside a failed
/// BackupResult rather than throwing it; the message is written to be shown to the user.
/// </summary>
public class BackupFailedException : Exception
{
    public BackupFailedException(string message)
        : base(message)
    {
    }

    public BackupFailedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
