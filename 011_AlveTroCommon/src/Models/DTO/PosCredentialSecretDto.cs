/*
 * Connection record sent back by the server, with server and database names, login, authentication
 * mode, password, extra fields as JSON, and the time it was last validated.
 */
using System;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// POS credentials returned by the server.
    /// </summary>
    public class PosCredentialSecretDto
    {
        public int Id { get; set; }
        public string PosSystemType { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Takes the same values as PosCredentialRequest.AuthMode, "SqlServer" or "Windows";
        /// Username can be null for Windows.
        /// </summary>
        public string AuthMode { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Additional connection fields packed into a single JSON string.
        /// </summary>
        public string ExtrasJson { get; set; }
        public DateTime LastValidatedUtc { get; set; }

        public string ConnectionKind { get; set; }
    }
}
