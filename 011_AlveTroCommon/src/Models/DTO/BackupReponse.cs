/*
 * Aggregates per-table backup results with an optional overall exception, and derives each
 * result's file name and blob path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlveTro.Common.Models.DTO
{
    public class BackupResponse
    {
        public List<BackupResult> TableBackupResults { get; set; } = [];

        public BackupResponse() { }
        public BackupResponse(Exception exception)
        {
            this.Exception = exception;
        }

        /// <summary>
        /// Fails on an exception or on any result that exported records yet isn't successful;
        /// results with zero exported records never count against it.
        /// </summary>
        public bool Success => !TableBackupResults.Any(x => x.RecordsExported > 0 && !x.Success) && this.Exception == null;
        public Exception? Exception { get; set; } = null;
    }

    public class BackupResult
    {
        public string? TableName { get; set; }
        public string? BackupFileName { get; set; }
        public string FileName => string.IsNullOrEmpty(BackupFileName) ? string.Empty : System.IO.Path.GetFileName(BackupFileName);
        public bool Success { get; set; } = false;
        public int RecordsExported { get; set; } = 0;
        public double TableRecords { get; set; } = 0;
        public string? ConfigurationName { get; set; } = null;
        public string? VendorNameShort { get; set; } = null;
        public string? StoreNumber { get; set; } = null;
        /// <summary>
        /// Null parts become empty, so vendor "Abc", no store and table "Items" give "abc//items".
        /// </summary>
        public string BlobName => (VendorNameShort + "/" + StoreNumber + "/" + TableName).ToLower();
    }

}
