namespace AlveTro.DiagnosticTool.Models;

/// <summary>
/// Represents information about a SQL Server instance discovered on the system.
/// </summary>
public record SqlServerInstanceInfo(
    string InstanceName,
    string Version,
    bool IsRunning,
    List<string> Databases);
