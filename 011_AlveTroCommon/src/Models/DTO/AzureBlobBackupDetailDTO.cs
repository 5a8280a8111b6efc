/*
 * Describes cloud backup blobs in two shapes: a plain record with a date, name and ETag, and a
 * richer detail that also holds the backup type, the full blob path and the byte size. The detail
 * derives its short Name from FullName by stripping a container prefix chosen by CloudBackupType.
 * It also formats Size into a readable string.
 */
using AlveTro.Common.Enums;
using System;
using System.Globalization;
using System.IO;

namespace AlveTro.Common.Models.DTO
{
    public class AzureBlobBackupDetailDTO
    {
        public DateTime CreateDate { get; set; } 

        public string Name { get; set; } = null;

        public string ETag { get; set; } = null;
    }

    public class AzureBlobBackupDetail
    {
        public DateTime CreateDate { get; set; }
        public string Name
        {
            get
            {
                var containerName = string.Empty;

                switch (this.CloudBackupType)
                {  
                    case CloudBackupType.Strategy:
                        containerName = "strategybackups";
                        break;

                    case CloudBackupType.Database:
                        containerName = "databasebackups";
                        break;

                    default:
                        break;
                };

                // Skips the container name plus one separator character, then drops the extension.
                // For example, a Database backup with FullName "databasebackups/daily.bak" starts
                // at index 16 and yields "daily"; any other type skips only the first character.
                var index = containerName.Length + 1;

                return System.IO.Path.GetFileNameWithoutExtension(this.FullName.Substring(index));
            }
        }

        public string FullName
        {
            get; set;
        }
        public string ETag { get; set; }

        public CloudBackupType CloudBackupType { get; set; }

        /// <summary>
        /// Size of the blob in bytes. Defaults to 0 when no size is known.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Human-readable file size (e.g. "394.76 MB", "1.2 GB"). Uses 1024-based
        /// units. Returns "0 B" for unknown/zero sizes.
        /// </summary>
        public string SizeText => FormatFileSize(Size);

        private static string FormatFileSize(long bytes)
        {
            if (bytes <= 0) return "0 B";

            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int i = 0;
            // Divides by 1024 until the value falls below 1024 or reaches TB, so larger sizes stay
            // in TB; for example, 1536 bytes becomes 1.5.
            while (value >= 1024d && i < units.Length - 1)
            {
                value /= 1024d;
                i++;
            }

            // Invariant culture keeps the dot as the decimal separator, and 0.## prints at most
            // two decimals with no trailing zeros, giving "1.5 KB".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1}", value, units[i]);
        }
    }
}
