using JsonIgnoreAttribute = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace AlveTro.Common.Models;
/// <summary>
/// Plain data copy of the connection list with no change notification or active-database logic.
/// </summary>
public class DatabaseConnectionsModel {

    // "Raw" list of server definitions.
    public List<SqlServer> SqlServers { get; set; } = [];

    [JsonIgnore]  // Optional, but prevents serialization if unintended
    public string CommandLineDatabaseName { get; set; } = string.Empty; // Do not serialize

    /// <summary>
    /// True only for the exact single-server, single-database default built by DatabaseConnections.
    /// It throws if the server's database list is null.
    /// </summary>
    [JsonIgnore]
    public bool IsDefaultPlaceholder {
        get {
            // Check if SqlServers contains exactly one item and it matches the placeholder server name
            if (SqlServers.Count != 1) return false;
            var server = SqlServers[0];
            if (!server.ServerName.Equals(".", StringComparison.OrdinalIgnoreCase)) return false;

            // Check if SqlServerDatabases contains exactly one item and it matches the placeholder database
            if (server.SqlServerDatabases.Count != 1) return false;
            var database = server.SqlServerDatabases[0];
            return database.DatabaseName.Equals("AlveTro3", StringComparison.OrdinalIgnoreCase) &&
                   database.ApplicationId.Equals("MM3", StringComparison.OrdinalIgnoreCase);
        }
    }
}
