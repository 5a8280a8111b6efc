using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// A connection that has just been tested successfully, in the shape the cloud credential store
    /// keeps it (see PosCredentialRequest): the POS it belongs to, server, database, login, how it
    /// authenticates, and any further fields as a JSON object of strings (ExtrasJson). One factory
    /// per kind of connection; <see cref="GetExtra"/> and <see cref="GetExtraBool"/> read the extras
    /// back from a restored secret.
    /// </summary>
    public sealed class PosCredentialDescriptor
    {
        /// <summary>ConnectionKind of the AlveTro database's own connection.</summary>
        public const string AlveTroDatabaseKind = "MMDatabase";

        /// <summary>ConnectionKind of a point-of-sale connection.</summary>
        public const string PosKind = "POS";

        public string PosSystemType { get; init; } = string.Empty;
        public string? ServerName { get; init; }
        public string? DatabaseName { get; init; }
        public string? Username { get; init; }
        public string? Password { get; init; }

        /// <summary>"SqlServer" | "Windows" for SQL Server, "Sql" for MySQL, "Ftp", "Mailbox" or "Web".</summary>
        public string AuthMode { get; init; } = string.Empty;

        public string? ExtrasJson { get; init; }
        public string ConnectionKind { get; init; } = PosKind;

        /// <summary>A SQL Server POS database (BisTrack, NCR Counterpoint).</summary>
        public static PosCredentialDescriptor ForSqlServerPos(
            string posSystemType, string server, string database, string userId, bool integratedSecurity, string password) =>
            new()
            {
                PosSystemType = posSystemType,
                ServerName = server,
                DatabaseName = database,
                Username = integratedSecurity ? null : userId,
                Password = integratedSecurity ? null : password,
                AuthMode = integratedSecurity ? "Windows" : "SqlServer",
            };

        /// <summary>The AlveTro database itself.</summary>
        public static PosCredentialDescriptor ForAlveTroDatabase(
            string server, string database, string userId, string password, bool integratedSecurity) =>
            new()
            {
                PosSystemType = AlveTroDatabaseKind,
                ServerName = server,
                DatabaseName = database,
                Username = integratedSecurity ? null : userId,
                Password = integratedSecurity ? null : password,
                AuthMode = integratedSecurity ? "Windows" : "SqlServer",
                ConnectionKind = AlveTroDatabaseKind,
            };

        /// <summary>Epicor's MySQL database; the port and auth plugin go into the extras.</summary>
        public static PosCredentialDescriptor ForEpicorMySql(
            string server, string port, string database, string user, string password, string authPlugin) =>
            new()
            {
                PosSystemType = "Epicor",
                ServerName = server,
                DatabaseName = database,
                Username = user,
                Password = password,
                AuthMode = "Sql",
                ExtrasJson = Extras(("Port", port), ("AuthPlugin", authPlugin)),
            };

        /// <summary>Epicor's FTP drop; port, remote folder, secure flag and server type go into the extras.</summary>
        public static PosCredentialDescriptor ForEpicorFtp(
            string host,
            string username,
            string password,
            string? remoteDirectory = null,
            bool useSecureFtp = true,
            string? port = null,
            string? serverType = null) =>
            new()
            {
                PosSystemType = "Epicor",
                ServerName = host,
                Username = username,
                Password = password,
                AuthMode = "Ftp",
                ExtrasJson = Extras(
                    ("Port", port),
                    ("RemoteDirectory", remoteDirectory),
                    ("UseSecureFtp", useSecureFtp ? "true" : "false"),
                    ("ServerType", serverType)),
            };

        /// <summary>A TorlaTec (DRAVEZA) mailbox; the mailbox number is kept as the database name.</summary>
        public static PosCredentialDescriptor ForTorlaTecMailbox(
            string host, string mailboxNumber, string username, string password, string costCode) =>
            new()
            {
                PosSystemType = "TorlaTec",
                ServerName = host,
                DatabaseName = mailboxNumber,
                Username = username,
                Password = password,
                AuthMode = "Mailbox",
                ExtrasJson = Extras(("CostCode", costCode)),
            };

        /// <summary>The Propello web API.</summary>
        public static PosCredentialDescriptor ForPropello(string url, string username, string password) =>
            new()
            {
                PosSystemType = "Propello",
                ServerName = url,
                Username = username,
                Password = password,
                AuthMode = "Web",
            };

        /// <summary>
        /// One numbered Spruce/IxvaTec cloud connection: the IP address or the domain (whichever
        /// the connection uses) is the server; the flag and the connection number go into the extras.
        /// </summary>
        public static PosCredentialDescriptor ForSpruceIxvaTec(
            string posSystemType,
            string ipAddress,
            string domain,
            bool useIpAddress,
            string databaseName,
            string username,
            string password,
            int connectionNumber) =>
            new()
            {
                PosSystemType = posSystemType,
                ServerName = useIpAddress ? ipAddress : domain,
                DatabaseName = databaseName,
                Username = username,
                Password = password,
                AuthMode = "SqlServer",
                ExtrasJson = Extras(
                    ("UseIPAddress", useIpAddress ? "true" : "false"),
                    ("ConnectionNumber", connectionNumber.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            };

        /// <summary>The extra's text, or null when the extras are empty, not JSON or lack the key.</summary>
        public static string? GetExtra(string? extrasJson, string key)
        {
            if (string.IsNullOrWhiteSpace(extrasJson))
                return null;

            try
            {
                if (JsonNode.Parse(extrasJson) is not JsonObject extras)
                    return null;

                foreach (var (name, value) in extras)
                {
                    if (!string.Equals(name, key, StringComparison.OrdinalIgnoreCase) || value is null)
                        continue;

                    return value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
                }
            }
            catch (JsonException)
            {
            }

            return null;
        }

        /// <summary>The extra read as a boolean; <paramref name="defaultValue"/> when missing or not a boolean.</summary>
        public static bool GetExtraBool(string? extrasJson, string key, bool defaultValue) =>
            bool.TryParse(GetExtra(extrasJson, key), out var value) ? value : defaultValue;

        private static string? Extras(params (string Key, string? Value)[] values)
        {
            var extras = new JsonObject();
            foreach (var (key, value) in values)
            {
                if (value is not null)
                    extras[key] = value;
            }

            return extras.Count == 0 ? null : extras.ToJsonString();
        }
    }
}

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// One stored credential as the cloud lists it for a store: everything but the secret, which
    /// is fetched on its own by Id (PosCredentialSecretDto).
    /// </summary>
    public class PosCredentialSummaryDto
    {
        public int Id { get; set; }
        public string? PosSystemType { get; set; }
        public string? ServerName { get; set; }
        public string? DatabaseName { get; set; }
        public string? Username { get; set; }
        public string? AuthMode { get; set; }
        public string? PCName { get; set; }
        public string? ConnectionKind { get; set; }
        public DateTime LastValidatedUtc { get; set; }
    }
}
