using System;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Desktop &#8594; server payload for a PosCredentials upsert request.
    /// </summary>
    public class PosCredentialRequest
    {
        /// <summary>
        /// StoreNumber and VendorId identify which row the upsert targets.
        /// </summary>
        public string StoreNumber { get; set; }
        public int VendorId { get; set; }
        public string PosSystemType { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }

        /// <summary>SQL Server login or DB login &#8212; null for Windows Authentication.</summary>
        public string Username { get; set; }

        /// <summary>"SqlServer" | "Windows".</summary>
        public string AuthMode { get; set; }

        /// <summary>
        /// Password sent in this payload; may be empty under Windows Authentication.
        /// </summary>
        public string Password { get; set; }

        public string PCName { get; set; }

        /// <summary>
        /// Additional connection fields serialized as JSON.
        /// </summary>
        public string ExtrasJson { get; set; }

        public string ConnectionKind { get; set; }
    }

    /// <summary>
    /// Response to a PosCredentials submit request.
    /// </summary>
    public class PosCredentialSubmitResponse
    {
        public int Id { get; set; }

        /// <summary>True for insert-new-row, false for upsert-updated-existing-row.</summary>
        public bool Created { get; set; }

        /// <summary>
        /// Time of the last successful validation, in UTC.
        /// </summary>
        public DateTime LastValidatedUtc { get; set; }
    }
}
