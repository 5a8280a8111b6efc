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

    /// <summary>
    /// The dbo tables every AlveTro database holds, whatever its point-of-sale system. A database is
    /// recognised by how many of them it has, not by its name.
    /// </summary>
    public static readonly IReadOnlyList<string> CoreTables =
    [
        "mainTable",
        "Store",
        "About",
        "GlobalFileConfig",
        "MMVendorData",
        "RoundingScheme",
    ];

    /// <summary>
    /// How many of the <see cref="CoreTables"/> a database must hold to count as a AlveTro
    /// database; one or two may be missing (e.g. not yet created by an older version).
    /// </summary>
    private const int RequiredCoreTableCount = 4;

    /// <summary>
    /// True when the given table names (those of a database's dbo tables) include at least four of
    /// the <see cref="CoreTables"/>; names compare without case.
    /// </summary>
    public static bool IsAlveTroDatabase(IEnumerable<string> presentTables)
    {
        var present = new HashSet<string>(presentTables ?? [], StringComparer.OrdinalIgnoreCase);
        return CoreTables.Count(present.Contains) >= RequiredCoreTableCount;
    }
}
