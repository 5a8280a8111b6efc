namespace AlveTro.Common.Constants;

/// <summary>
/// Shared rules for recognising what a SQL Server instance holds, used by the desktop app and the
/// diagnostic tool alike.
/// </summary>
public static class AlveTroDatabaseSignature
{
    /// <summary>
    /// The SQL Server system databases. Every instance has them, so they say nothing about who owns
    /// the instance and are left out before its databases are judged.
    /// </summary>
    public static readonly IReadOnlyList<string> OwnershipNeutralDatabases =
    [
        "master",
        "tempdb",
        "model",
        "msdb",
    ];
}
