using System;

namespace AlveTro.Services.SqlServerServices
{
    public sealed class LanHostInstance
    {
        /// <summary>
        /// "HOSTNAME\INSTANCENAME" no formato curto sem prefixo de protocolo (ex.: "PC01\SQLEXPRESS").
        /// </summary>
        public required string ServerName { get; init; }

        public required string InstanceName { get; init; }

        /// <summary>
        /// Null when no active database name was supplied.
        /// </summary>
        public string? ActiveDatabaseName { get; init; }

        /// <summary>
        /// Only the exact name MSSQLSERVER, in any case, counts as the default instance.
        /// </summary>
        public bool IsDefaultInstance => InstanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
    }
}
