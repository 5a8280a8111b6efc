/*
 * Holds storage account access settings and converts them to and from a semicolon-separated
 * connection string. The parsing constructor fills the properties from a string, and
 * ConnectionString rebuilds a string from the properties. Protocol and endpoint suffix keep their
 * https and core.windows.net defaults when the input omits them.
 */
using System;

namespace AlveTro.Common.Models.DTO
{
    [Serializable]
    public class BlobAccessDetailDTO
    {
        public string DefaultEndpointsProtocol { get; set; } = "https";
        public string EndpointSuffix { get; set; } = "core.windows.net";

        public BlobAccessDetailDTO() { }

        public BlobAccessDetailDTO(string connectionstring)
        {

            // The input must not be null. Each pair has every space removed and is cut at its
            // first '=', so values ending in '=' survive intact. Pairs without '=' are skipped and
            // unknown keys are ignored. Keys match case-insensitively, and a repeated key keeps
            // its last value.
            var pairs = connectionstring.Split(';');
            foreach (var pair in pairs)
            {
                var keyvalue = pair.Replace(" ",string.Empty);
                var index = keyvalue.IndexOf('=');
                if (index < 0) continue;
                var key = keyvalue.Substring(0, index);
                var value = keyvalue.Substring(index + 1);

                if (key.Equals(nameof(AccountName),StringComparison.OrdinalIgnoreCase))
                {
                    this.AccountName = value;
                }

                if (key.Equals(nameof(AccountKey), StringComparison.OrdinalIgnoreCase))
                {
                    this.AccountKey = value;
                }

                if (key.Equals(nameof(DefaultEndpointsProtocol), StringComparison.OrdinalIgnoreCase))
                {
                    this.DefaultEndpointsProtocol = value;
                }

                if (key.Equals(nameof(EndpointSuffix), StringComparison.OrdinalIgnoreCase))
                {
                    this.EndpointSuffix = value;
                }
            }
        }

        public int BlobAccessDetailId { get; set; }

        public string AccountName { get; set; }

        public string AccountKey { get; set; }

        /// <summary>
        /// Emits the four keys in a fixed order; a null AccountName or AccountKey becomes an empty
        /// value.
        /// </summary>
        public string ConnectionString => $"DefaultEndpointsProtocol={this.DefaultEndpointsProtocol};AccountName={this.AccountName};AccountKey={this.AccountKey};EndpointSuffix={this.EndpointSuffix}";
    }
}
