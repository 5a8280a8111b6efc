/*
 * Describes a backup's origin and file: vendor, store, point of sale, date, database, server,
 * application version, size and compression. It converts to and from a pipe-delimited key=value
 * string and to and from indented JSON. It can also be flattened into a string dictionary with
 * prefixed keys. The two parsers handle bad input differently: the compact parser returns
 * defaults, and the JSON parser returns null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveTro.Common.Models
{
    public class BackupMetadata
    {
        // Vendor and Store Information
        // GLOBAL - Applies to all Backup types - Reference Doc v 2.1 Page 16
        [JsonPropertyName("vendor")]
        public string Vendor { get; set; } = string.Empty;
        [JsonPropertyName("storeNumber")]
        public string StoreNumber { get; set; } = string.Empty;
        [JsonPropertyName("storeName")]
        public string StoreName { get; set; } = string.Empty;

        // POS Detection
        [JsonPropertyName("pointOfSale")]
        public string PointOfSale { get; set; } = string.Empty;

        // Backup Timestamp
        [JsonPropertyName("backupDate")]
        public DateTime BackupDate { get; set; }

        // Database Information
        [JsonPropertyName("databaseName")]
        public string DatabaseName { get; set; } = string.Empty;
        [JsonPropertyName("serverName")]
        public string ServerName { get; set; } = string.Empty;

        // Application Version
        [JsonPropertyName("applicationVersion")]
        public string ApplicationVersion { get; set; } = string.Empty;

        // File Size in bytes
        [JsonPropertyName("fileSize")]
        public long FileSize { get; set; }

        // Whether the file is compressed
        [JsonPropertyName("compressed")]
        public bool Compressed { get; set; }

        /// <summary>
        /// Values are written unescaped, so they must not contain '|'. An '=' inside a value
        /// survives, because the parser splits each part only on its first '='. BackupDate uses a
        /// fixed 24-hour yyyy-MM-dd HH:mm:ss pattern.
        /// </summary>
        public string ToCompactString()
        {
            return $"Vendor={Vendor}|StoreNumber={StoreNumber}|StoreName={StoreName}|" +
                   $"PointOfSale={PointOfSale}|BackupDate={BackupDate:yyyy-MM-dd HH:mm:ss}|" +
                   $"DatabaseName={DatabaseName}|ServerName={ServerName}|" +
                   $"ApplicationVersion={ApplicationVersion}|FileSize={FileSize}|Compressed={Compressed}";
        }

        /// <summary>
        /// Does not throw on malformed content. Blank input gives default metadata, unknown keys
        /// and parts without '=' are skipped, and an unparsable date, size or flag leaves its
        /// default. Example: "StoreNumber=12|Compressed=yes" sets StoreNumber to "12" and leaves
        /// Compressed false.
        /// </summary>
        public static BackupMetadata FromCompactString(string compactString)
        {
            var metadata = new BackupMetadata();

            if (string.IsNullOrWhiteSpace(compactString))
                return metadata;

            try
            {
                var parts = compactString.Split('|');
                foreach (var part in parts)
                {
                    // A limit of 2 splits only on the first '=', so "StoreName=A=B" gives
                    // StoreName "A=B".
                    var keyValue = part.Split('=', 2);
                    if (keyValue.Length == 2)
                    {
                        var key = keyValue[0].Trim();
                        // Key and value are both trimmed, so spaces around '|' or '=' are
                        // tolerated.
                        var value = keyValue[1].Trim();

                        switch (key)
                        {
                            case "Vendor":
                                metadata.Vendor = value;
                                break;

                            case "StoreNumber":
                                metadata.StoreNumber = value;
                                break;

                            case "StoreName":
                                metadata.StoreName = value;
                                break;

                            case "PointOfSale":
                                metadata.PointOfSale = value;
                                break;

                            case "BackupDate":
                                // TryParse uses the current culture; on failure BackupDate keeps
                                // its default, DateTime.MinValue.
                                if (DateTime.TryParse(value, out var backupDate))
                                    metadata.BackupDate = backupDate;
                                break;

                            case "DatabaseName":
                                metadata.DatabaseName = value;
                                break;

                            case "ServerName":
                                metadata.ServerName = value;
                                break;

                            case "ApplicationVersion":
                                metadata.ApplicationVersion = value;
                                break;

                            case "FileSize":
                                if (long.TryParse(value, out var fileSize))
                                    metadata.FileSize = fileSize;
                                break;

                            case "Compressed":
                                // bool.TryParse accepts True and False in any letter case, which
                                // matches the text written by Compressed.ToString.
                                if (bool.TryParse(value, out var compressed))
                                    metadata.Compressed = compressed;
                                break;
                        }
                    }
                }
            }
            catch
            {
                // Return empty metadata on parse error
            }

            return metadata;
        }

        /// <summary>
        /// JSON property names come from the JsonPropertyName attributes, for example "storeNumber"
        /// rather than "StoreNumber".
        /// </summary>
        public string ToJson()
        {
            return System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// Returns null, not empty metadata, on any error, including a null string. Deserialize
        /// also returns null for the JSON literal null, so callers must null-check the result.
        /// </summary>
        public static BackupMetadata FromJson(string json)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<BackupMetadata>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Convert to a dictionary for SQL Server extended properties
        /// </summary>
        public Dictionary<string, string> ToMetadataDictionary()
        {
            // Null string properties become empty strings. The date uses the same pattern as the
            // compact string, and the size and flag use their default ToString, for example
            // "True".
            return new Dictionary<string, string>
            {
                ["MM_Backup_Vendor"] = Vendor ?? string.Empty,
                ["MM_Backup_StoreNumber"] = StoreNumber ?? string.Empty,
                ["MM_Backup_StoreName"] = StoreName ?? string.Empty,
                ["MM_Backup_PointOfSale"] = PointOfSale ?? string.Empty,
                ["MM_Backup_Date"] = BackupDate.ToString("yyyy-MM-dd HH:mm:ss"),
                ["MM_Backup_DatabaseName"] = DatabaseName ?? string.Empty,
                ["MM_Backup_ServerName"] = ServerName ?? string.Empty,
                ["MM_Backup_AppVersion"] = ApplicationVersion ?? string.Empty,
                ["MM_Backup_FileSize"] = FileSize.ToString(),
                ["MM_Backup_Compressed"] = Compressed.ToString()
            };
        }
    }
}
