using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using GlobalFileConfig = AlveTro.Common.Models.DapperModels.GlobalFileConfig;

namespace AlveTro.DataImport.Services
{
    /// <summary>
    /// Keeps the StoreManagerInfo reference table - the one place that relates the vendor store
    /// number, the POS store number and the RSC - up to date from every data extract.
    /// </summary>
    public static class StoreManagerInfoWriter
    {
        /// <summary>
        /// Table shape - idempotent.
        /// </summary>
        private const string EnsureTableSql = @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='StoreManagerInfo' AND xtype='U')
BEGIN
    CREATE TABLE [dbo].[StoreManagerInfo] (
        StoreManagerInfoId  INT IDENTITY(1,1) PRIMARY KEY,
        PosStoreNumber      NVARCHAR(50) NULL,
        PosStoreCharOrdinal INT NULL,
        VendorStoreNumber   NVARCHAR(50) NULL,
        StoreName           NVARCHAR(150) NULL,
        RSCCode             NVARCHAR(2) NULL,
        ZoneNumberAssigned  INT NULL,
        ZoneNumberOverride  INT NULL,
        StoreGroupID        INT NULL,
        Excluded            BIT NOT NULL DEFAULT 0,
        LastCheckSkuCount   INT NULL,
        LastCheckSkuDate    DATETIME NULL,
        CloudStoreId        INT NULL,
        StoreStatus         INT NULL,
        IsPrimaryStore      BIT NULL,
        StoreStatusLastSync DATETIME NULL,
        CreateDate          DATETIME NOT NULL DEFAULT GETDATE(),
        LastUpdate          DATETIME NOT NULL DEFAULT GETDATE(),
        DeleteDate          DATETIME NULL,
        IsNotFound          BIT NOT NULL DEFAULT 0,
        IgnoreRetailForGroupPrice BIT NOT NULL DEFAULT 0
    );
END
IF OBJECT_ID('dbo.StoreManagerInfo', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.StoreManagerInfo') AND name = 'IsNotFound')
    ALTER TABLE [dbo].[StoreManagerInfo] ADD IsNotFound BIT NOT NULL DEFAULT 0;
IF OBJECT_ID('dbo.StoreManagerInfo', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.StoreManagerInfo') AND name = 'IgnoreRetailForGroupPrice')
    ALTER TABLE [dbo].[StoreManagerInfo] ADD IgnoreRetailForGroupPrice BIT NOT NULL DEFAULT 0;";

        /// <summary>
        /// The column-only portion of <see cref="EnsureTableSql"/>. Conditional ALTERs are no-ops
        /// once applied, so they are safe to repeat.
        /// </summary>
        public const string EnsureColumnsSql = @"
IF OBJECT_ID('dbo.StoreManagerInfo', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.StoreManagerInfo') AND name = 'IsNotFound')
    ALTER TABLE [dbo].[StoreManagerInfo] ADD IsNotFound BIT NOT NULL DEFAULT 0;
IF OBJECT_ID('dbo.StoreManagerInfo', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.StoreManagerInfo') AND name = 'IgnoreRetailForGroupPrice')
    ALTER TABLE [dbo].[StoreManagerInfo] ADD IgnoreRetailForGroupPrice BIT NOT NULL DEFAULT 0;";
        /// <summary>
        /// Marker set once the known phantom stores have been removed.
        /// </summary>
        public const string KnownPhantomStoresKey = "KNOWN_PHANTOM_STORES_REMOVED_MM1859";
        /// <summary>
        /// Known phantom POS stores, per vendor, vendor store and POS, with the real POS store that
        /// must exist before they are removed.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<KnownPhantomStores> KnownPhantomStoreRepairs =
        [
            new(VendorTypeEnum.BisTrack, "6828", "BisTrack", "2310", ["0", "1440940"]),
            new(VendorTypeEnum.Propello, "17332", "Propello", "1", ["0"])
        ];

        /// <summary>
        /// One repair entry. Phantoms lists the POS store numbers to remove once RealPosStore
        /// exists in Store.
        /// </summary>
        public sealed record KnownPhantomStores(
            VendorTypeEnum Vendor,
            string StoreNumber,
            string PosName,
            string RealPosStore,
            System.Collections.Generic.IReadOnlyList<string> Phantoms);

        // Removes one phantom POS store in a single transaction: soft-deletes its POS-only
        // StoreManagerInfo row, deletes its import history and Store row and drops its main table.
        // Does nothing unless the real POS store exists.
        public const string RemovePhantomStoreSql = @"SET XACT_ABORT ON;
IF OBJECT_ID('Store') IS NULL OR NOT EXISTS (SELECT 1 FROM [Store] WHERE LTRIM(RTRIM(StoreNumber)) = @Real)
    RETURN;
BEGIN TRAN;
IF OBJECT_ID('StoreManagerInfo') IS NOT NULL
    UPDATE StoreManagerInfo SET DeleteDate = GETDATE(), LastUpdate = GETDATE()
    WHERE DeleteDate IS NULL AND LTRIM(RTRIM(PosStoreNumber)) = @Phantom AND NULLIF(LTRIM(RTRIM(VendorStoreNumber)), '') IS NULL;
IF OBJECT_ID('ImportProcessing') IS NOT NULL
    DELETE FROM ImportProcessing WHERE LTRIM(RTRIM(POSStoreNumber)) = @Phantom;
DELETE FROM [Store] WHERE LTRIM(RTRIM(StoreNumber)) = @Phantom;
DECLARE @drop nvarchar(400) = N'DROP TABLE ' + QUOTENAME(@MainTable);
IF OBJECT_ID(QUOTENAME(@MainTable), 'U') IS NOT NULL
    EXEC sp_executesql @drop;
COMMIT;";
        /// <summary>
        /// Marker for the one-time pass that deletes import history of other POS systems and
        /// corrects known store names.
        /// </summary>
        public const string CopiedPosCleanupKey = "IMPORT_HISTORY_FROM_OTHER_POS_REMOVED";
        public const string RemoveOtherPosImportHistorySql =
            "DELETE FROM ImportProcessing WHERE ISNULL(POSName, '') <> @PosName";


        /// <summary>
        /// One-time exact repair of known misspelled store names. Bounded by old value and store
        /// number so a current genuine name is never overwritten.
        /// </summary>
        public const string KnownStoreNameCorrectionsSql = @"UPDATE StoreManagerInfo SET StoreName = N'GALBENOR-Indianapolis,IN', LastUpdate = GETDATE()
WHERE DeleteDate IS NULL AND LTRIM(RTRIM(PosStoreNumber)) = N'18327' AND StoreName = N'GALBENOR-Indianapolic,IN';
UPDATE StoreManagerInfo SET StoreName = N'GALBENOR-Southfield,MI', LastUpdate = GETDATE()
WHERE DeleteDate IS NULL AND LTRIM(RTRIM(PosStoreNumber)) = N'18393' AND StoreName = N'GALBENOR, Southfield,MI';";

        /// <summary>
        /// Sets ZoneNumberAssigned from the SYBEFEN store/department zone records, matched by vendor
        /// store number. ZoneNumberOverride is never touched. A store with several department
        /// rows takes MIN(Zone).
        /// </summary>
        public const string BackfillSybefenZonesSql = @"UPDATE m
   SET ZoneNumberAssigned = z.Zone, LastUpdate = GETDATE()
FROM StoreManagerInfo m
INNER JOIN (
    SELECT TRY_CAST(StoreNumber AS INT) AS StoreKey, MIN(Zone) AS Zone
    FROM SybefenStoreDepartmentZoneRecords
    WHERE DeleteDate IS NULL AND TRY_CAST(StoreNumber AS INT) IS NOT NULL
    GROUP BY TRY_CAST(StoreNumber AS INT)
) z ON z.StoreKey = TRY_CAST(m.VendorStoreNumber AS INT)
WHERE m.DeleteDate IS NULL
  AND (m.ZoneNumberAssigned IS NULL OR m.ZoneNumberAssigned <> z.Zone)";

        /// <summary>
        /// Moves a value written into PosStoreCharOrdinal back into PosStoreNumber (the 99999
        /// empty-state value becomes NULL) and clears the ordinal. Idempotent: a NULL
        /// PosStoreCharOrdinal is left alone.
        /// </summary>
        public const string RepairGenericPosOrdinalCorruptionSql = @"UPDATE StoreManagerInfo
SET PosStoreNumber = CASE WHEN PosStoreCharOrdinal = 99999 THEN NULL
                          ELSE CAST(PosStoreCharOrdinal AS nvarchar(50)) END,
    PosStoreCharOrdinal = NULL,
    LastUpdate = GETDATE()
WHERE PosStoreCharOrdinal IS NOT NULL";

        /// <summary>
        /// SYBEFEN national zone sentinel; always a valid override.
        /// </summary>
        public const int SybefenNationalZone = 99999;

        /// <summary>
        /// Emery Jensen national zone sentinel; always a valid override.
        /// </summary>
        public const int EmeryJensenNationalZone = 41001;

        /// <summary>
        /// A live row's ZoneNumberOverride is invalid when it is neither one of the two national
        /// sentinel zones (<see cref="SybefenNationalZone"/>, <see cref="EmeryJensenNationalZone"/>)
        /// nor a live zone in SybefenZoneRecords.
        /// </summary>
        private const string InvalidZoneOverridePredicate =
 /*lang=sql*/ @"      m.DeleteDate IS NULL
  AND m.ZoneNumberOverride IS NOT NULL
  AND m.ZoneNumberOverride NOT IN (99999, 41001)
  AND NOT EXISTS (
        SELECT 1 FROM SybefenZoneRecords z
        WHERE z.Zone = m.ZoneNumberOverride AND z.DeleteDate IS NULL)";

        /// <summary>
        /// Clears every ZoneNumberOverride which is no longer valid.
        /// </summary>
        public const string ClearInvalidZoneOverridesSql =
 /*lang=sql*/ @"UPDATE m
   SET ZoneNumberOverride = NULL, LastUpdate = GETDATE()
FROM StoreManagerInfo m
WHERE " + InvalidZoneOverridePredicate;

        /// <summary>
        /// Each store is reported by its vendor number when that is not blank, otherwise by its
        /// trimmed POS number.
        /// </summary>
        public const string SelectInvalidZoneOverridesSql =
 /*lang=sql*/ @"SELECT ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(m.VendorStoreNumber, ''))), ''),
              LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) AS Store,
       m.ZoneNumberOverride AS Zone
FROM StoreManagerInfo m
WHERE " + InvalidZoneOverridePredicate;

        /// <summary>
        /// Merges the Mi9 branch list (Mi9StoreManager) into StoreManagerInfo, in order:
        ///   1. One-character non-alphanumeric POS numbers and store names are blanked.
        ///   2. A row on the branch's vendor store with no POS number takes the first branch's code,
        ///      and fills its missing name, RSC and zones.
        ///   3. A branch with no row at all is inserted.
        ///   4. Every branch-matched row fills its missing name, RSC and zones from the branch.
        /// Existing rows' exclusion is never changed here.
        /// </summary>
        public const string ProjectMi9BranchesSql =
 /*lang=sql*/ @"-- 1. The legacy seed wrote a one-character placeholder where it knew nothing (it renders as ""?""
--    but is U+869F on Talvelia's copy); treat any single non-alphanumeric character as blank so
--    the fills below apply. Mi9 branch codes are never one character.
UPDATE StoreManagerInfo SET PosStoreNumber = NULL, LastUpdate = GETDATE()
WHERE DeleteDate IS NULL AND LEN(LTRIM(RTRIM(ISNULL(PosStoreNumber, '')))) = 1 AND LTRIM(RTRIM(PosStoreNumber)) LIKE '[^A-Za-z0-9]';
UPDATE StoreManagerInfo SET StoreName = NULL, LastUpdate = GETDATE()
WHERE DeleteDate IS NULL AND LEN(LTRIM(RTRIM(ISNULL(StoreName, '')))) = 1 AND LTRIM(RTRIM(StoreName)) LIKE '[^A-Za-z0-9]';

-- 2. A branch whose vendor store already has a row with no POS store number: fill that row.
--    One row per vendor store here (the first branch by code); the rest are inserted in step 3.
;WITH FirstBranch AS (
    SELECT b.*, ROW_NUMBER() OVER (PARTITION BY LTRIM(RTRIM(b.VendorStoreNumber)) ORDER BY b.BranchCode) AS rn
    FROM Mi9StoreManager b
    WHERE b.DeleteDate IS NULL AND LEN(LTRIM(RTRIM(ISNULL(b.BranchCode, '')))) > 0
      AND LEN(LTRIM(RTRIM(ISNULL(b.VendorStoreNumber, '')))) > 0
)
UPDATE m
   SET PosStoreNumber = LTRIM(RTRIM(fb.BranchCode)),
       StoreName = ISNULL(NULLIF(LTRIM(RTRIM(m.StoreName)), ''), fb.Name),
       RSCCode = ISNULL(NULLIF(LTRIM(RTRIM(m.RSCCode)), ''), fb.RSCCode),
       ZoneNumberAssigned = ISNULL(m.ZoneNumberAssigned, fb.ZoneNumberAssigned),
       ZoneNumberOverride = ISNULL(m.ZoneNumberOverride, fb.ZoneNumberOverride),
       LastUpdate = GETDATE()
FROM StoreManagerInfo m
INNER JOIN FirstBranch fb ON fb.rn = 1 AND LTRIM(RTRIM(fb.VendorStoreNumber)) = LTRIM(RTRIM(m.VendorStoreNumber))
WHERE m.DeleteDate IS NULL
  AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) = 0
  AND NOT EXISTS (SELECT 1 FROM StoreManagerInfo x
                  WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.PosStoreNumber)) = LTRIM(RTRIM(fb.BranchCode)));

-- 3. A branch with no row at all (no vendor-matched row to fill, or a second branch on one vendor store).
INSERT INTO StoreManagerInfo (PosStoreNumber, PosStoreCharOrdinal, VendorStoreNumber, StoreName, RSCCode,
                              ZoneNumberAssigned, ZoneNumberOverride, Excluded, CreateDate, LastUpdate)
SELECT LTRIM(RTRIM(b.BranchCode)), NULL, NULLIF(LTRIM(RTRIM(b.VendorStoreNumber)), ''), b.Name, b.RSCCode,
       b.ZoneNumberAssigned, b.ZoneNumberOverride, ISNULL(b.Excluded, 0), GETDATE(), GETDATE()
FROM Mi9StoreManager b
WHERE b.DeleteDate IS NULL AND LEN(LTRIM(RTRIM(ISNULL(b.BranchCode, '')))) > 0
  AND NOT EXISTS (SELECT 1 FROM StoreManagerInfo x
                  WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.PosStoreNumber)) = LTRIM(RTRIM(b.BranchCode)));

-- 4. Every branch-matched row takes, fill-only, its name, RSC and zones from the branch list.
--    Never its exclusion: that was mirrored once by the grouping conversion and belongs to Store
--    Manager now, so a branch re-enabled there stays enabled.
UPDATE m
   SET StoreName = ISNULL(NULLIF(LTRIM(RTRIM(m.StoreName)), ''), b.Name),
       RSCCode = ISNULL(NULLIF(LTRIM(RTRIM(m.RSCCode)), ''), b.RSCCode),
       ZoneNumberAssigned = ISNULL(m.ZoneNumberAssigned, b.ZoneNumberAssigned),
       ZoneNumberOverride = ISNULL(m.ZoneNumberOverride, b.ZoneNumberOverride),
       LastUpdate = GETDATE()
FROM StoreManagerInfo m
INNER JOIN Mi9StoreManager b ON LTRIM(RTRIM(b.BranchCode)) = LTRIM(RTRIM(m.PosStoreNumber)) AND b.DeleteDate IS NULL
WHERE m.DeleteDate IS NULL
  AND ((NULLIF(LTRIM(RTRIM(m.StoreName)), '') IS NULL AND b.Name IS NOT NULL)
       OR (NULLIF(LTRIM(RTRIM(m.RSCCode)), '') IS NULL AND b.RSCCode IS NOT NULL)
       OR (m.ZoneNumberAssigned IS NULL AND b.ZoneNumberAssigned IS NOT NULL)
       OR (m.ZoneNumberOverride IS NULL AND b.ZoneNumberOverride IS NOT NULL));";

        /// <summary>
        /// Runs on every call. The SQL only creates what is missing, so repeated calls change
        /// nothing.
        /// </summary>
        public static System.Threading.Tasks.Task EnsureTableAsync(AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService)
            => databaseService.ExecuteAsync(EnsureTableSql);

        /// <summary>
        /// One-time re-enabling of excluded rows that have a POS identifier but no vendor store
        /// number.
        /// </summary>
        public static async Task<int> UnexcludeUnmappedStoresOnceAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService,
            AlveTro.Common.Services.IGlobalFileConfigService globalFileConfigService)
        {
            // The marker is written only after the update, so an update that throws is retried on
            // the next run.
            if (await globalFileConfigService.GetValueAsync("SETTINGS", "MIGRATIONS", "UNEXCLUDE_UNMAPPED_STORES", false))
                return 0;
            await EnsureTableAsync(databaseService);
            // Only live, excluded rows with no vendor number qualify, and only when they carry a
            // POS number or an ordinal. Rows with neither are left as they are.
            int reenabled = await databaseService.ExecuteAsync(
 /*lang=sql*/ "UPDATE StoreManagerInfo SET Excluded = 0, LastUpdate = GETDATE() " +
                "WHERE DeleteDate IS NULL AND Excluded = 1 " +
                "  AND LEN(ISNULL(LTRIM(RTRIM(VendorStoreNumber)),'')) = 0 " +
                "  AND (LEN(ISNULL(LTRIM(RTRIM(PosStoreNumber)),'')) > 0 OR PosStoreCharOrdinal IS NOT NULL)");
            await globalFileConfigService.SetValueAsync("SETTINGS", "MIGRATIONS", "UNEXCLUDE_UNMAPPED_STORES", "True");
            return reenabled;
        }

        /// <summary>
        /// Seeds StoreManagerInfo from the organization store rows: fills the missing vendor store
        /// number, POS store number and RSC on matching rows and inserts stores no row carries yet.
        /// Fill-only.
        /// </summary>
        public static async Task<int> SeedFromOrgStoresAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService,
            System.Collections.Generic.IEnumerable<RSStore> orgStores)
        {
            await EnsureTableAsync(databaseService);
            var (byVendor, byPos) = await LoadIndexAsync(databaseService);
            int count = 0;
            foreach (var s in orgStores)
            {
                // Null entries are skipped, as are stores with neither a vendor nor a POS number
                // after cleaning.
                if (s == null)
                    continue;
                var vendorNum = Clean(s.StoreNumber);
                var posNum = Clean(s.POSStoreNumber);
                if (string.IsNullOrEmpty(vendorNum) && string.IsNullOrEmpty(posNum))
                    continue;
                // An RSC of "99999" or blank is cleaned to empty and so never written.
                if (await UpsertAsync(databaseService, byVendor, byPos, vendorNum, posNum, Clean(s.RSC)))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Distinct POS store numbers in the import history, limited to the given POS when one is
        /// named.
        /// </summary>
        public static async Task<System.Collections.Generic.List<string>> ImportHistoryStoreNumbersAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService, string currentPosName)
        {
            // A missing ImportProcessing table simply means there is no import history.
            var importProcessingId = await databaseService.ExecuteScalarAsync<int?>(
                "SELECT OBJECT_ID('ImportProcessing')");
            if (importProcessingId == null)
                return new();

            // A blank or whitespace POS name returns history for every POS. Otherwise POSName must
            // equal the given name.
            var sql =
 /*lang=sql*/ "SELECT DISTINCT LTRIM(RTRIM(POSStoreNumber)) FROM ImportProcessing " +
                "WHERE POSStoreNumber IS NOT NULL AND LEN(LTRIM(RTRIM(POSStoreNumber))) > 0" +
                (string.IsNullOrWhiteSpace(currentPosName) ? string.Empty : " AND POSName = @PosName");
            // The PosName parameter is always passed, and the query ignores it when no filter was
            // added. A null result becomes an empty list.
            var values = await databaseService.QueryAsync<string>(sql, new { PosName = currentPosName }) ?? new System.Collections.Generic.List<string>();
            return values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        }

        /// <summary>
        /// Ensures every POS store number from the Store table (or, when it has none, from this
        /// POS's import history) and from the Mi9 point-of-sale data has a StoreManagerInfo row.
        /// Matching rows are filled; only numbers no row carries are inserted. Fill-only; never
        /// deletes.
        /// </summary>
        public static async Task<int> EnsureImportedPosStoresAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService, string currentPosName = null)
        {
            await EnsureTableAsync(databaseService);
            var (byVendor, byPos) = await LoadIndexAsync(databaseService);

            // The set ignores case, so "A1" and "a1" from different sources are upserted once.
            var posNumbers = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var storeTableId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('Store')");
            if (storeTableId != null)
            {
                foreach (var n in await databaseService.QueryAsync<string>(
                    /*lang=sql*/ @"SELECT DISTINCT StoreNumber FROM [Store] WHERE StoreNumber IS NOT NULL AND LEN(LTRIM(RTRIM(StoreNumber))) > 0")
                    ?? new System.Collections.Generic.List<string>())
                    if (!string.IsNullOrWhiteSpace(n))
                        posNumbers.Add(n.Trim());
            }

            // Fall back to the POS-specific import history when there are no Store rows yet.
            if (posNumbers.Count == 0)
            {
                foreach (var n in await ImportHistoryStoreNumbersAsync(databaseService, currentPosName))
                    posNumbers.Add(n);
            }

            var mi9TableId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('Mi9PointOfSaleData')");
            if (mi9TableId != null)
            {
                foreach (var n in await databaseService.QueryAsync<string>(
                    /*lang=sql*/ @"SELECT DISTINCT StoreNumber FROM Mi9PointOfSaleData WHERE StoreNumber IS NOT NULL AND LEN(LTRIM(RTRIM(StoreNumber))) > 0")
                    ?? new System.Collections.Generic.List<string>())
                    if (!string.IsNullOrWhiteSpace(n))
                        posNumbers.Add(n.Trim());
            }

            // When the settings can't be read, this map is empty and rows are still inserted, just
            // without an RSC.
            var rscByPosNumber = await LoadRscByPosNumberAsync(databaseService);

            int count = 0;
            foreach (var posNum in posNumbers)
            {
                // A POS number with no mapped RSC leaves rsc null, which UpsertAsync treats as no
                // RSC.
                rscByPosNumber.TryGetValue(posNum, out var rsc);
                // The vendor number is empty, so these rows are matched and inserted by POS number
                // only.
                if (await UpsertAsync(databaseService, byVendor, byPos, string.Empty, posNum, rsc))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// The known phantom-store repair for this vendor, vendor store and POS, or null.
        /// </summary>
        public static KnownPhantomStores FindKnownPhantomStores(VendorTypeEnum vendor, string storeNumber, string posName)
        {
            // The store number must match exactly after trimming, while the POS name ignores case.
            // A null store number or POS name matches no entry.
            return KnownPhantomStoreRepairs.FirstOrDefault(k =>
                k.Vendor == vendor
                && string.Equals(k.StoreNumber, storeNumber?.Trim(), StringComparison.Ordinal)
                && string.Equals(k.PosName, posName?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes the known phantom POS stores once, only when the real POS store exists. A failed
        /// removal stops the pass without setting the marker, so it is retried on the next run.
        /// </summary>
        public static async Task<int> RemoveKnownPhantomStoresOnceAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService,
            AlveTro.Common.Services.IGlobalFileConfigService globalFileConfigService,
            VendorTypeEnum vendor, string storeNumber, string posName)
        {
            var known = FindKnownPhantomStores(vendor, storeNumber, posName);
            // The marker key is one setting, not one per vendor. Once any matching repair
            // completes, later calls return 0 even for the other listed repair.
            if (known == null
                || await globalFileConfigService.GetValueAsync("SETTINGS", "MIGRATIONS", KnownPhantomStoresKey, false))
                return 0;

            // The real store is checked here as well as inside the SQL. When it is absent, the
            // method returns before the marker is set, so the repair waits until the real store
            // has been imported.
            var realStoreExists = await databaseService.ExecuteScalarAsync<int?>(
                /*lang=sql*/ "SELECT CASE WHEN OBJECT_ID('Store') IS NOT NULL AND EXISTS (SELECT 1 FROM [Store] WHERE LTRIM(RTRIM(StoreNumber)) = @Real) THEN 1 ELSE 0 END",
                new { Real = known.RealPosStore });
            if (realStoreExists.GetValueOrDefault() != 1)
                return 0;

            int removed = 0;
            foreach (var phantom in known.Phantoms)
            {
                // Each phantom runs in its own transaction, so phantoms already removed stay
                // removed even if a later one fails.
                var result = await databaseService.ExecuteNonQueryAsync(RemovePhantomStoreSql, new Dictionary<string, object>
                {
                    ["Real"] = known.RealPosStore,
                    ["Phantom"] = phantom,
                    ["MainTable"] = known.PosName + "_" + phantom + "_mainTable"
                });
                // A failed removal returns before the marker is set, so the whole list is tried
                // again on the next run. The count returned covers only the phantoms removed
                // before the failure.
                if (!result.IsSuccess)
                    return removed;
                // Negative counts are clamped so the total only counts rows reported as changed.
                removed += Math.Max(0, result.Value);
            }
            await globalFileConfigService.SetValueAsync("SETTINGS", "MIGRATIONS", KnownPhantomStoresKey, "True");
            return removed;
        }

        /// <summary>
        /// Once per database: deletes import history of any other POS and applies the known store
        /// name corrections.
        /// </summary>
        public static async Task<int> CleanUpCopiedPosDataOnceAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService,
            AlveTro.Common.Services.IGlobalFileConfigService globalFileConfigService,
            string currentPosName)
        {
            // A blank POS name returns early. Otherwise the delete would remove every history row
            // whose POSName is not blank.
            if (string.IsNullOrWhiteSpace(currentPosName)
                || await globalFileConfigService.GetValueAsync("SETTINGS", "MIGRATIONS", CopiedPosCleanupKey, false))
                return 0;

            int changed = 0;
            var importProcessingId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('ImportProcessing')");
            // Import history is only trimmed when the ImportProcessing table exists. The name
            // corrections still run and the marker is still set.
            if (importProcessingId != null)
                changed += Math.Max(0, await databaseService.ExecuteAsync(RemoveOtherPosImportHistorySql, new { PosName = currentPosName }));

            await EnsureTableAsync(databaseService);
            // Negative row counts from the driver are clamped to zero so they don't lower the
            // total.
            changed += Math.Max(0, await databaseService.ExecuteAsync(KnownStoreNameCorrectionsSql));
            await globalFileConfigService.SetValueAsync("SETTINGS", "MIGRATIONS", CopiedPosCleanupKey, "True");
            return changed;
        }

        /// <summary>
        /// Builds a POS store number -> RSC map: STORERSC settings map vendor store -> RSC and
        /// STOREMATCHUP settings map vendor store -> POS store.
        /// </summary>
        private static async Task<System.Collections.Generic.Dictionary<string, string>> LoadRscByPosNumberAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService)
        {
            var rscByPosNumber = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                var rscRows = (await databaseService.QueryAsync<GlobalFileConfig>(
                        /*lang=sql*/ @"SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STORERSC'")
                    ?? new System.Collections.Generic.List<GlobalFileConfig>()).ToList();
                // Without STORERSC rows no POS number can get an RSC, so the matchup settings are
                // not read.
                if (rscRows.Count == 0)
                    return rscByPosNumber;

                var rscByVendor = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var row in rscRows)
                {
                    // Clean drops blank keys and values and the 99999 placeholder. A later
                    // duplicate key overwrites an earlier one.
                    var key = Clean(row.Key);
                    var value = Clean(row.Value);
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                        rscByVendor[key] = value;
                }

                var matchupRows = (await databaseService.QueryAsync<GlobalFileConfig>(
                        /*lang=sql*/ @"SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STOREMATCHUP'")
                    ?? new System.Collections.Generic.List<GlobalFileConfig>()).ToList();
                // The two settings are joined on the vendor store. For example, STORERSC 123 ->
                // "05" and STOREMATCHUP 123 -> "4501" give 4501 -> "05". A matchup whose vendor
                // has no RSC is skipped.
                foreach (var row in matchupRows)
                {
                    var vendorKey = Clean(row.Key);
                    var posKey = Clean(row.Value);
                    if (!string.IsNullOrEmpty(vendorKey) && !string.IsNullOrEmpty(posKey)
                        && rscByVendor.TryGetValue(vendorKey, out var rsc))
                        rscByPosNumber[posKey] = rsc;
                }
            }
            catch (System.Exception)
            {
                // An unavailable map must never abort the store sync- rows still land, just without
                // the RSC this run.
            }
            return rscByPosNumber;
        }

        /// <summary>
        /// Sets assigned zones from the SYBEFEN store/department zone records, when that table exists.
        /// </summary>
        public static async Task<int> BackfillSybefenZonesFromVendorDataAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService)
        {
            // Without the SYBEFEN department zone table there is nothing to match, so no assigned zone
            // is changed.
            var tableId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('SybefenStoreDepartmentZoneRecords')");
            if (tableId == null)
                return 0;
            await EnsureTableAsync(databaseService);
            return await databaseService.ExecuteAsync(BackfillSybefenZonesSql);
        }

        /// <summary>
        /// Runs <see cref="RepairGenericPosOrdinalCorruptionSql"/>, except for char-based Epicor,
        /// whose ordinal is genuine.
        /// </summary>
        public static async Task<int> RepairGenericPosOrdinalCorruptionAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService, bool isEpicorCharBased)
        {
            // In char-based Epicor the ordinal is the real identifier, and the repair would move
            // it into PosStoreNumber.
            if (isEpicorCharBased)
                return 0;
            await EnsureTableAsync(databaseService);
            return await databaseService.ExecuteAsync(RepairGenericPosOrdinalCorruptionSql);
        }

        /// <summary>
        /// Clears invalid zone overrides, only when SybefenZoneRecords exists and holds live rows.
        /// </summary>
        public static async Task<int> ClearInvalidZoneOverridesAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService)
        {
            var tableId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('SybefenZoneRecords')");
            if (tableId == null)
                return 0;
            // The subquery returns 0 or 1. With no live zone records, every override would count
            // as invalid and be cleared, so the method stops instead.
            if (await databaseService.ExecuteScalarAsync<int>(
                    /*lang=sql*/ "SELECT COUNT(*) FROM (SELECT TOP 1 1 AS x FROM SybefenZoneRecords WHERE DeleteDate IS NULL) t") == 0)
                return 0;
            await EnsureTableAsync(databaseService);
            return await databaseService.ExecuteAsync(ClearInvalidZoneOverridesSql);
        }

        /// <summary>
        /// Read-only list of (store, zone) for every invalid zone override, only when SybefenZoneRecords
        /// exists and holds live rows.
        /// </summary>
        public static async Task<List<(string, int)>> GetInvalidZoneOverridesAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService)
        {
            var tableId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('SybefenZoneRecords')");
            if (tableId == null)
                return new List<(string, int)>();
            // Same guard as the clear, so the report lists exactly what the clear would remove.
            if (await databaseService.ExecuteScalarAsync<int>(
                    /*lang=sql*/ "SELECT COUNT(*) FROM (SELECT TOP 1 1 AS x FROM SybefenZoneRecords WHERE DeleteDate IS NULL) t") == 0)
                return new List<(string, int)>();
            await EnsureTableAsync(databaseService);
            var rows = await databaseService.QueryAsync<(string, int)>(SelectInvalidZoneOverridesSql) ?? new List<(string, int)>();
            // A null store value from the query is reported as an empty string.
            return rows.Select(r => (r.Item1 ?? string.Empty, r.Item2)).ToList();
        }

        /// <summary>
        /// Runs <see cref="ProjectMi9BranchesSql"/> when Mi9StoreManager exists.
        /// </summary>
        public static async Task<int> ProjectMi9BranchesAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService)
        {
            var tableId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('Mi9StoreManager')");
            if (tableId == null)
                return 0;
            await EnsureTableAsync(databaseService);
            return await databaseService.ExecuteAsync(ProjectMi9BranchesSql);
        }

        /// <summary>
        /// Projects the Mi9 branch list into StoreManagerInfo, then converts Mi9's grouping onto
        /// StoreGroups/StoreGroupDetail. Branch exclusions are mirrored only before the
        /// MI9_STORE_GROUPS_FROM_MI9STOREMANAGER marker is set; once it is set and live rows belong
        /// to existing groups, nothing further is converted.
        /// </summary>
        public static async Task<int> ConvertMi9GroupingOnceAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService,
            AlveTro.Common.Services.IGlobalFileConfigService globalFileConfigService)
        {
            // Adds the newer columns before the Mi9StoreManager check, so they exist even in
            // databases without Mi9 data.
            await databaseService.ExecuteAsync(EnsureColumnsSql);
            var tableId = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('Mi9StoreManager')");
            if (tableId == null)
                return 0;

            // Branch projection runs before the POS-number pass. Branch rows then already carry
            // their POS numbers, and the upsert fills those rows instead of inserting bare ones.
            int written = await ProjectMi9BranchesAsync(databaseService);
            written += await EnsureImportedPosStoresAsync(databaseService, "Mi9");

            // When the marker is set but no live row belongs to an existing group, the grouping
            // below runs again. Exclusions are not mirrored again, so exclusions changed since the
            // first conversion stay as they are.
            bool converted = await globalFileConfigService.GetValueAsync("SETTINGS", "MIGRATIONS", "MI9_STORE_GROUPS_FROM_MI9STOREMANAGER", false);
            if (converted && await databaseService.ExecuteScalarAsync<int>(
                    /*lang=sql*/ @"SELECT COUNT(*) FROM StoreManagerInfo m
INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
WHERE m.DeleteDate IS NULL") > 0)
                return 0;

            // Branch exclusions are copied only on the first conversion. The step only sets
            // Excluded to 1 and never clears it.
            if (!converted)
            {
                written += Math.Max(0, await databaseService.ExecuteAsync(
                    /*lang=sql*/ @"UPDATE m
   SET Excluded = 1, LastUpdate = GETDATE()
FROM StoreManagerInfo m
INNER JOIN Mi9StoreManager b ON LTRIM(RTRIM(b.BranchCode)) = LTRIM(RTRIM(m.PosStoreNumber)) AND b.DeleteDate IS NULL
WHERE m.DeleteDate IS NULL AND ISNULL(b.Excluded, 0) = 1 AND m.Excluded = 0"));
            }

            // Step 3 compares POSStoreNumber case-sensitively. "a1" and "A1" therefore get
            // separate detail rows, while StoreManagerInfo matching elsewhere ignores case.
            const string groupingSql =
 /*lang=sql*/ @"-- 1. Groups from the branch list's distinct group names.
INSERT INTO StoreGroups (GroupName, Active, FromMMDataExtractorService, CreateDate, LastUpdate)
SELECT DISTINCT LTRIM(RTRIM(b.GroupName)), 1, 0, GETDATE(), GETDATE()
FROM Mi9StoreManager b
WHERE b.DeleteDate IS NULL AND NULLIF(LTRIM(RTRIM(b.GroupName)), '') IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM StoreGroups g WHERE g.GroupName = LTRIM(RTRIM(b.GroupName)));

-- 2. Membership: a branch-matched row with no group, or a group that is gone, takes the branch list's.
UPDATE m
   SET StoreGroupID = g.ID, LastUpdate = GETDATE()
FROM StoreManagerInfo m
INNER JOIN Mi9StoreManager b ON LTRIM(RTRIM(b.BranchCode)) = LTRIM(RTRIM(m.PosStoreNumber)) AND b.DeleteDate IS NULL
INNER JOIN StoreGroups g ON g.GroupName = LTRIM(RTRIM(b.GroupName))
WHERE m.DeleteDate IS NULL
  AND (m.StoreGroupID IS NULL OR NOT EXISTS (SELECT 1 FROM StoreGroups x WHERE x.ID = m.StoreGroupID));

-- 3. StoreGroupDetail follows StoreManagerInfo, keyed the way the Store Manager window keys it.
UPDATE d
   SET StoreGroups_ID = m.StoreGroupID, LastUpdate = GETDATE()
FROM StoreGroupDetail d
INNER JOIN StoreManagerInfo m ON d.POSStoreNumber COLLATE Latin1_General_CS_AS = LTRIM(RTRIM(m.PosStoreNumber))
WHERE m.DeleteDate IS NULL AND m.StoreGroupID IS NOT NULL AND d.StoreGroups_ID <> m.StoreGroupID;

INSERT INTO StoreGroupDetail (StoreGroups_ID, StoreNumber, POSStoreNumber, EpicorStoreNumber, LastUpdate)
SELECT m.StoreGroupID, ISNULL(LTRIM(RTRIM(m.VendorStoreNumber)), ''), LTRIM(RTRIM(m.PosStoreNumber)), NULL, GETDATE()
FROM StoreManagerInfo m
WHERE m.DeleteDate IS NULL AND m.StoreGroupID IS NOT NULL
  AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
  AND NOT EXISTS (SELECT 1 FROM StoreGroupDetail d
                  WHERE d.POSStoreNumber COLLATE Latin1_General_CS_AS = LTRIM(RTRIM(m.PosStoreNumber)));";
            written += Math.Max(0, await databaseService.ExecuteAsync(groupingSql));

            // The marker is set only after the grouping statement has run. If an earlier step
            // throws, the marker stays unset and the conversion, including the exclusion copy,
            // runs again.
            if (!converted)
                await globalFileConfigService.SetValueAsync("SETTINGS", "MIGRATIONS", "MI9_STORE_GROUPS_FROM_MI9STOREMANAGER", "True");
            return written;
        }

        private static async Task<(Dictionary<string, StoreManagerInfo> byVendor, Dictionary<string, StoreManagerInfo> byPos)> LoadIndexAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService)
        {
            // Loads every row, deleted ones included. The vendor index filters those out, the POS
            // index does not.
            var all = (await databaseService.QueryAsync<StoreManagerInfo>(
                /*lang=sql*/ @"SELECT * FROM StoreManagerInfo") ?? new System.Collections.Generic.List<StoreManagerInfo>()).ToList();
            var byVendor = new Dictionary<string, StoreManagerInfo>(System.StringComparer.OrdinalIgnoreCase);
            var byPos = new Dictionary<string, StoreManagerInfo>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var s in all)
            {
                // Only live rows are indexed by vendor number; the POS index holds every row.
                if (!string.IsNullOrEmpty(s.VendorStoreNumber) && !s.DeleteDate.HasValue)
                    byVendor.TryAdd(s.VendorStoreNumber, s);
                // The POS index keeps soft-deleted rows as well. A POS number that only a deleted
                // row carries is matched to that row and filled, not inserted as a new row. TryAdd
                // keeps the first row loaded for a duplicate number.
                if (!string.IsNullOrEmpty(s.PosStoreNumber))
                    byPos.TryAdd(s.PosStoreNumber, s);
            }
            return (byVendor, byPos);
        }

        /// <summary>
        /// Looks up by vendor number first and falls back to the POS number. It returns true only
        /// when a row was inserted or a value was filled in. Both dictionaries are updated in
        /// place, so later calls in the same pass see rows added or filled here and don't insert
        /// them again.
        /// </summary>
        private static async Task<bool> UpsertAsync(
            AlveTro.DataImport.Abstractions.IImportDatabaseService databaseService,
            Dictionary<string, StoreManagerInfo> byVendor,
            Dictionary<string, StoreManagerInfo> byPos,
            string vendorNum, string posNum, string rsc)
        {
            StoreManagerInfo row = null;
            if (!string.IsNullOrEmpty(vendorNum))
                byVendor.TryGetValue(vendorNum, out row);
            if (row == null && !string.IsNullOrEmpty(posNum))
                byPos.TryGetValue(posNum, out row);

            if (row == null)
            {
                // Genuinely missing: no existing row carries this vendor or POS number.
                var newRow = new StoreManagerInfo
                {
                    VendorStoreNumber = string.IsNullOrEmpty(vendorNum) ? null : vendorNum,
                    PosStoreNumber = string.IsNullOrEmpty(posNum) ? null : posNum,
                    PosStoreCharOrdinal = null,
                    RSCCode = string.IsNullOrEmpty(rsc) ? null : rsc,
                    CreateDate = DateTime.Now,
                    LastUpdate = DateTime.Now
                };
                await databaseService.InsertAsync(newRow);
                // The new row is indexed right away, so a duplicate later in the same input fills
                // this row instead of inserting a second one.
                if (!string.IsNullOrEmpty(vendorNum))
                    byVendor[vendorNum] = newRow;
                if (!string.IsNullOrEmpty(posNum))
                    byPos[posNum] = newRow;
                return true;
            }

            // Fill-only: missing values are filled onto the matched row; rows are never deleted.
            bool changed = false;
            // A row only takes a vendor number it lacks. It never takes one whose live owner is
            // another, non-excluded row on a different POS store, so two POS stores never end up
            // mapped to one vendor store.
            if (string.IsNullOrEmpty(row.VendorStoreNumber) && !string.IsNullOrEmpty(vendorNum)
                // Never claim a vendor store another POS store's row already maps to.
                && !VendorOnAnotherPosStore(byVendor, vendorNum, row))
            {
                row.VendorStoreNumber = vendorNum;
                byVendor[vendorNum] = row;
                changed = true;
            }
            if (string.IsNullOrEmpty(row.PosStoreNumber) && !string.IsNullOrEmpty(posNum))
            {
                row.PosStoreNumber = posNum;
                byPos[posNum] = row;
                changed = true;
            }
            if (string.IsNullOrEmpty(row.RSCCode) && !string.IsNullOrEmpty(rsc))
            {
                row.RSCCode = rsc;
                changed = true;
            }
            // The database is written only when a value was actually filled in.
            if (changed)
            {
                row.LastUpdate = DateTime.Now;
                await databaseService.UpdateAsync(row);
            }
            return changed;
        }

        /// <summary>
        /// True when another non-excluded row already owns this vendor number under a different
        /// POS store.
        /// </summary>
        public static bool VendorOnAnotherPosStore(
            Dictionary<string, StoreManagerInfo> byVendor, string vendorNum, StoreManagerInfo row)
        {
            // An excluded owner, or an owner with no POS number, doesn't block the claim. POS
            // numbers are compared through StoreManagerDuplicates.PosKey, so values that key the
            // same count as the same store and the row may share the vendor number.
            return byVendor.TryGetValue(vendorNum, out var owner)
                && !ReferenceEquals(owner, row)
                && !owner.Excluded
                && !string.IsNullOrWhiteSpace(owner.PosStoreNumber)
                && !string.Equals(
                    StoreManagerDuplicates.PosKey(owner.PosStoreNumber),
                    StoreManagerDuplicates.PosKey(row.PosStoreNumber),
                    System.StringComparison.Ordinal);
        }

        // Treats blank values and the 99999 placeholder as unset.
        private static string Clean(string v) =>
            string.IsNullOrWhiteSpace(v) || v.Trim() == "99999" ? string.Empty : v.Trim();
    }
}
