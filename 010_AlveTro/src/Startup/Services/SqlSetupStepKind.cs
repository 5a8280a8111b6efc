namespace AlveTro.Startup.Services;

/// <summary>
/// The kind of work a row in the SQL setup window performs.
/// </summary>
public enum SqlSetupStepKind
{
    /// <summary>Install the SQL Server engine.</summary>
    InstallSql,
    /// <summary>Upgrade the SQL Server engine.</summary>
    UpgradeSql,
    /// <summary>Install SSMS.</summary>
    InstallSsms,
    /// <summary>Upgrade SSMS.</summary>
    UpgradeSsms,
    /// <summary>Database maintenance.</summary>
    Maintenance
}
