using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace AlveTro.Common.Models;
/// <summary>
/// Model for file-based SQL Server instance discovery.
/// </summary>
public sealed class SqlConnectionShare
{
    /// <summary>
    /// Deserialized with init-only properties, so a share is read-only once it is loaded.
    /// </summary>
    public string HostMachine { get; init; } = string.Empty;

    public string InstanceName { get; init; } = string.Empty;

    /// <summary>
    /// Initialized to empty lists so a missing JSON field never leaves them null.
    /// </summary>
    public List<string> HostAddresses { get; init; } = new();

    public List<string> Databases { get; init; } = new();

    public string LoginName { get; init; } = string.Empty;

    /// <summary>
    /// Serialized as written; nothing in this model encrypts or masks it.
    /// </summary>
    public string Password { get; init; } = string.Empty;

    public DateTime CreatedUtc { get; init; }

    public int? Port { get; init; }

    public bool PortIsStatic { get; init; }

    public string? AppVersion { get; init; }

    // ── Display helpers ──

    [JsonIgnore]
    public bool IsDefaultInstance =>
        string.IsNullOrWhiteSpace(InstanceName) ||
        InstanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns DISPLAY-FRIENDLY server name: just hostname for default instance, or "HOSTNAME\INSTANCE" for named instances
    /// </summary>
    [JsonIgnore]
    public string DisplayServerName =>
        IsDefaultInstance
            ? HostMachine
            : $"{HostMachine}\\{InstanceName}";

    /// <summary>
    /// Shows the server and login only, so the password stays out of logs and display text.
    /// </summary>
    public override string ToString() =>
        $"{DisplayServerName} (login {LoginName})";
}
