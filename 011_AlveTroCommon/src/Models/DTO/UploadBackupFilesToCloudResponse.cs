/*
 * Collects per-table cloud upload results, each built from a backup result plus its own exception
 * and blob URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Models.DTO
{
    public class UploadBackupFilesToCloudResponse
    {
        /// <summary>
        /// Stricter than BackupResponse: any unsuccessful result fails it, however many records it
        /// exported; an empty list with no exception succeeds.
        /// </summary>
        public bool Success => !TableUploadToCloudResults.Any(x => !x.Success) && this.Exception == null;
        public Exception? Exception { get; set; } = null;
        public List<UploadFileToCloudResult> TableUploadToCloudResults { get; set; } = [];
    }

    public class UploadFileToCloudResult : BackupResult
    {
        public Exception? Exception { get; set; } = null;

        /// <summary>
        /// Copies only four fields, so Success stays false and the vendor, store and configuration
        /// names stay null; BlobName lacks vendor and store until they are set.
        /// </summary>
        public UploadFileToCloudResult(BackupResult tableBackupResult)
        {
            this.TableRecords = tableBackupResult.TableRecords;
            this.RecordsExported = tableBackupResult.RecordsExported;
            this.BackupFileName = tableBackupResult.BackupFileName;
            this.TableName = tableBackupResult.TableName;
        }

        public string? BlobUrl { get; set; } = null;
    }
}
