namespace AlveTro.Models.EpicorCompass
{
    /// <summary>
    /// Result of scanning a single IP address for MySQL servers
    /// </summary>
    public class MySqlServerScanResult
    {
        /// <summary>IP address where MySQL server was found</summary>
        public string IpAddress { get; set; } = string.Empty;
        /// <summary>Port number (default 3306)</summary>
        public int Port { get; set; } = 3306;
        /// <summary>Response time in milliseconds</summary>
        public int ResponseTimeMs { get; set; }
        /// <summary>True when a MySQL handshake banner was received and parsed</summary>
        public bool IsMySqlConfirmed { get; set; }
        /// <summary>MySQL server version, e.g. "8.0.35"</summary>
        public string ServerVersion { get; set; }
        /// <summary>True when the server accepted the probe credentials</summary>
        public bool ConnectedWithCredentials { get; set; }
        /// <summary>Formatted string for display, e.g. "192.168.1.1:3306 (45ms) — MySQL 8.0.35 · ✓ credentials"</summary>
        public string DisplayText
        {
            get
            {
                // The port and response time always appear; the MySQL details are added only when
                // a handshake was confirmed.
                string baseText = $"{IpAddress}:{Port}  ({ResponseTimeMs}ms)";
                if (IsMySqlConfirmed)
                {
                    // An empty or whitespace version falls back to plain "MySQL" so the text never
                    // ends with a stray space.
                    string versionText = string.IsNullOrWhiteSpace(ServerVersion) ? "MySQL" : $"MySQL {ServerVersion}";
                    string credText = ConnectedWithCredentials ? "✓ credentials" : "✗ credentials";
                    return $"{baseText}  —  {versionText}  ·  {credText}";
                }
                // An open port without a parsed handshake is still listed, marked so it is not
                // taken for a MySQL server.
                return $"{baseText}  —  port open (no MySQL handshake)";
            }
        }
    }
}
