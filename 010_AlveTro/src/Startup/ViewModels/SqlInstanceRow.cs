using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// One detected SQL Server instance as the SQL tools pages list it: how to connect to it, how it
/// is shown, and which actions it allows.
/// </summary>
public sealed class SqlInstanceRow
{
    private readonly DetectedSqlInstance _instance;

    public SqlInstanceRow(DetectedSqlInstance instance)
    {
        _instance = instance;
    }

    public string InstanceName => _instance.InstanceName;

    /// <summary>Server name to connect with: "." for the default instance, ".\NAME" otherwise.</summary>
    public string ConnectTo => _instance.ServerName;

    /// <summary>Windows service of the instance: MSSQLSERVER for the default one, MSSQL$NAME for a named one.</summary>
    public string ServiceName => InstanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
        ? "MSSQLSERVER"
        : "MSSQL$" + InstanceName;

    public string? Edition => _instance.Edition;

    public bool IsOnline => _instance.IsOnline;

    public InstanceOwnership Ownership => _instance.Ownership;

    public string Detail => _instance.OwnershipDetail ?? string.Empty;

    public string VersionDisplay => string.IsNullOrEmpty(_instance.Version)
        ? "Unknown version"
        : $"{SqlSetupPlanner.VersionYearName(_instance.VersionMajor)} ({_instance.Version})";

    public string OnlineDisplay => IsOnline ? "Online" : "Not running";

    public string OwnershipDisplay => Ownership switch
    {
        InstanceOwnership.AlveTro => "Used by AlveTro",
        InstanceOwnership.Foreign => "Used by other software",
        InstanceOwnership.Empty => "No databases",
        _ => "Unknown"
    };

    /// <summary>A stopped instance can be started; a running one cannot be verified otherwise.</summary>
    public bool CanStart => !IsOnline;

    /// <summary>Only a running instance that holds no user databases may be uninstalled.</summary>
    public bool CanRemove => IsOnline && Ownership == InstanceOwnership.Empty;
}
