namespace AlveTro.Common.Helper;

/// <summary>
/// Caps the memory grant of generated statements with <see cref="CapHint"/> on servers
/// that support it. On an unsupported or unknown server version the statement is
/// returned unchanged.
/// </summary>
public static class SqlMemoryGrant
{
    /// <summary>Oldest major server version that accepts <c>OPTION (MAX_GRANT_PERCENT)</c>: SQL Server 2016.</summary>
    public const int FirstSupportedMajorVersion = 13;

    /// <summary>The memory grant cap hint.</summary>
    public const string CapHint = "OPTION (MAX_GRANT_PERCENT = 1)";

    /// <summary>
    /// True when <paramref name="serverMajorVersion"/> is a supported major version (2016+);
    /// false for older or unknown (<c>null</c>) versions.
    /// </summary>
    public static bool IsSupported( int? serverMajorVersion ) =>
        serverMajorVersion >= FirstSupportedMajorVersion;

    /// <summary>
    /// Returns <paramref name="sql"/> with <see cref="CapHint"/> appended on a new line when
    /// the server is supported, otherwise <paramref name="sql"/> unchanged. Trailing
    /// whitespace and <c>;</c> are stripped first so the hint ends the statement.
    /// </summary>
    public static string Cap( string? sql, int? serverMajorVersion ) =>
        IsSupported( serverMajorVersion ) && !string.IsNullOrWhiteSpace( sql )
            ? sql.TrimEnd().TrimEnd( ';' ) + Environment.NewLine + CapHint
            : sql!;
}
