/*
 * Gathers app, SQL Server, connection, store, vendor and POS details for support and renders them
 * as labelled text lines. SetPointOfSaleSystem fills the four POS fields from one enum value.
 * ToString combines fields through small formatters that return null when their main value is
 * missing, so those lines are left out.
 */
using System;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// System information collected for support diagnostics.
    /// Each property may be null if the value couldn't be retrieved.
    /// </summary>
    public class SystemInfoDto
    {
        // App / OS
        public string? Product { get; set; }
        public string? Build { get; set; }
        public string? OperatingSystem { get; set; }

        // SQL Server
        public string? SqlVersion { get; set; }
        public string? SqlEdition { get; set; }

        // Connection-side identifiers
        public string? DatabaseName { get; set; }
        public string? ServerName { get; set; }
        public string? MachineName { get; set; }

        // Store / vendor / POS
        public string? StoreNumber { get; set; }
        public int? VendorId { get; set; }
        public string? VendorName { get; set; }
        public string? RSC { get; set; }
        public int? PointOfSaleSystemId { get; set; }
        public string? PointOfSaleSystemName { get; set; }
        public int? PointOfSaleSystemType { get; set; }
        public string? PointOfSaleSystemTypeName { get; set; }
        public string? PointOfSaleSystemSubType { get; set; }

        // Client time at time of capture (for timezone-troubleshooting)
        public DateTimeOffset? ClientLocalTime { get; set; }

        /// <summary>
        /// None clears the four POS fields; any other value sets both type and id to the enum's
        /// number and both names to its name, and leaves PointOfSaleSystemSubType unchanged.
        /// </summary>
        public void SetPointOfSaleSystem(PointOfSaleSystemTypeEnum posType)
        {
            if (posType == PointOfSaleSystemTypeEnum.None)
            {
                this.PointOfSaleSystemType = null;
                this.PointOfSaleSystemTypeName = null;
                this.PointOfSaleSystemId = null;
                this.PointOfSaleSystemName = null;
                return;
            }
            this.PointOfSaleSystemType = (int)posType;
            this.PointOfSaleSystemTypeName = posType.ToString();
            this.PointOfSaleSystemId = (int)posType;
            this.PointOfSaleSystemName = posType.ToString();
        }

        /// <summary>
        /// Build a clipboard-friendly string for support. Skips null fields.
        /// </summary>
        public override string ToString()
        {
            // The heading line is always written; if every field is empty, the result is just that
            // heading.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("--- System Information ---");
            AppendIfPresent(sb, "Product", this.Product);
            AppendIfPresent(sb, "Build", this.Build);
            AppendIfPresent(sb, "OS", this.OperatingSystem);
            // Version V with edition E gives "V (E)"; an edition without a version is left out
            // entirely.
            AppendIfPresent(sb, "SQL Server", FormatSqlServer());
            AppendIfPresent(sb, "Database", this.DatabaseName);
            AppendIfPresent(sb, "Server", this.ServerName);
            AppendIfPresent(sb, "Machine", this.MachineName);
            AppendIfPresent(sb, "Store", this.StoreNumber);
            // Needs a vendor name; the id, when present, is appended as "(ID: n)".
            AppendIfPresent(sb, "Vendor", FormatVendor());
            AppendIfPresent(sb, "RSC", this.RSC);
            // Shows nothing unless PointOfSaleSystemName is set, which SetPointOfSaleSystem does
            // for any value other than None.
            AppendIfPresent(sb, "POS System", FormatPosSystem());

            if (this.ClientLocalTime.HasValue)
                sb.AppendLine($"  Client Time: {this.ClientLocalTime.Value:yyyy-MM-dd HH:mm:ss zzz}");

            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private string? FormatSqlServer()
        {
            if (string.IsNullOrEmpty(this.SqlVersion)) return null;
            return string.IsNullOrEmpty(this.SqlEdition)
                ? this.SqlVersion
                : $"{this.SqlVersion} ({this.SqlEdition})";
        }

        private string? FormatVendor()
        {
            if (string.IsNullOrEmpty(this.VendorName)) return null;
            return this.VendorId.HasValue
                ? $"{this.VendorName} (ID: {this.VendorId})"
                : this.VendorName;
        }

        private string? FormatPosSystem()
        {
            if (string.IsNullOrEmpty(this.PointOfSaleSystemName)) return null;
            return string.IsNullOrEmpty(this.PointOfSaleSystemSubType)
                ? this.PointOfSaleSystemName
                : $"{this.PointOfSaleSystemName} ({this.PointOfSaleSystemSubType})";
        }

        private static void AppendIfPresent(System.Text.StringBuilder sb, string label, string? value)
        {
            // Empty strings are skipped just like null.
            if (!string.IsNullOrEmpty(value)) sb.AppendLine($"  {label}: {value}");
        }
    }
}
