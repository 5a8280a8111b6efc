using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Services
{
    /// <summary>
    /// Single point for every EpicorStoreImportHistory insert, so every path that writes to
    /// this table shares one schema and one insert.
    /// SkuOrRecordCount semantics are per-source and supplied by the caller on each row.
    /// </summary>
    public static class EpicorStoreImportHistoryWriter
    {
        /// <summary>
        /// The EpicorStoreImportHistory DDL — exact columns (Id, ImportDate, Source,
        /// PosStoreCharOrdinal, PosStoreNumber, VendorStoreNumber, SkuOrRecordCount, WasKnown,
        /// WasExcluded, CreateDate). Run it first so a first-ever import to a fresh database
        /// can still write its history instead of failing with "Invalid object name".
        /// </summary>
        private const string EnsureTableSql = @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='EpicorStoreImportHistory' AND xtype='U')
BEGIN
    CREATE TABLE [dbo].[EpicorStoreImportHistory] (
        Id                  INT IDENTITY(1,1) PRIMARY KEY,
        ImportDate          DATETIME NOT NULL,
        Source              NVARCHAR(20) NULL,
        PosStoreCharOrdinal INT NULL,
        PosStoreNumber      NVARCHAR(50) NULL,
        VendorStoreNumber   NVARCHAR(50) NULL,
        SkuOrRecordCount    INT NULL,
        WasKnown            BIT NOT NULL DEFAULT 0,
        WasExcluded         BIT NOT NULL DEFAULT 0,
        CreateDate          DATETIME NOT NULL DEFAULT GETDATE()
    );
END";

        /// <summary>
        /// This is idempotent: it creates the table only when no user table of that name exists,
        /// and it never alters an existing one.
        /// </summary>
        public static Task EnsureTableAsync(DatabaseService databaseService)
            => databaseService.ExecuteAsync(EnsureTableSql);

        public static async Task RecordAsync(DatabaseService databaseService, IEnumerable<EpicorStoreImportHistory> rows)
        {
            // Runs on every call before any insert, so the first write to a fresh database
            // succeeds.
            await EnsureTableAsync(databaseService);
            var now = DateTime.Now;
            foreach (var r in rows)
            {
                // Default DateTime values are filled with one shared "now", so the database never
                // stores DateTime.MinValue. The caller's row objects are changed in place.
                if (r.CreateDate == default) r.CreateDate = now;
                if (r.ImportDate == default) r.ImportDate = now;
                // Rows are inserted one at a time without a transaction, so a failure partway
                // through leaves the earlier rows written.
                await databaseService.InsertAsync(r);
            }
        }
    }
}
