/*
 * Reconciles StoreManagerInfo rows with Sybefen store numbers and with StoreGroupDetail group
 * membership, using SQL scripts held as constants and a few async routines that run them.
 * PrepareStoreManagerAsync runs the repair script first and then the grouping conversion, and
 * returns the sum of their change counts. The conversion is guarded by a MIGRATIONS flag in global
 * file config, but it runs again whenever no live row points at an existing StoreGroups row. The
 * map statements all use the #SyrelinStoreMap temp table. CreateStoreMapTableSql must run first,
 * on the same session as the inserts, the staging fix and the apply script, because a SQL Server
 * temp table exists only in the session that created it.
 */
using System;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Services
{
    
    public static class SyrelinStoreSetup
    {
        /// <summary>
        /// Key under SETTINGS/MIGRATIONS that ConvertGroupingOnceAsync reads as a bool and sets to
        /// "True" after its first conversion.
        /// </summary>
        public const string MigrationKey = "SYRELIN_STORE_GROUPS_FROM_STOREGROUPDETAIL";

        /// <summary>
        /// Rows with a blank Store or a missing or non-positive SybefenStoreNumber are excluded, so
        /// they never reach the map.
        /// </summary>
        public const string StorePairsSql = @"SELECT LTRIM(RTRIM([Store])) AS PosStoreNumber, SybefenStoreNumber, COUNT_BIG(*) AS Rows
FROM SyrelinJDAImportData
WHERE LEN(LTRIM(RTRIM(ISNULL([Store], '')))) > 0 AND ISNULL(SybefenStoreNumber, 0) > 0
GROUP BY LTRIM(RTRIM([Store])), SybefenStoreNumber";

        /// <summary>
        /// The primary key on PosStoreNumber makes inserting a second Sybefen number for the same POS
        /// number fail. StorePairsSql can return such pairs, so the map holds at most one Sybefen
        /// number per POS number.
        /// </summary>
        public const string CreateStoreMapTableSql = @"IF OBJECT_ID('tempdb..#SyrelinStoreMap') IS NOT NULL DROP TABLE #SyrelinStoreMap;
CREATE TABLE #SyrelinStoreMap (
    PosStoreNumber NVARCHAR(50) COLLATE DATABASE_DEFAULT NOT NULL PRIMARY KEY,
    SybefenStoreNumber INT NOT NULL);";

        /// <summary>
        /// Adds one map row per call from two parameters. Both columns are NOT NULL, so a null POS
        /// or Sybefen number is rejected by the table.
        /// </summary>
        public const string InsertStoreMapRowSql = "INSERT INTO #SyrelinStoreMap (PosStoreNumber, SybefenStoreNumber) VALUES (@PosStoreNumber, @SybefenStoreNumber)";

        /// <summary>
        /// Staging rows are rewritten to the mapped Sybefen number, so later reads of
        /// SyrelinJDAImportData agree with the map.
        /// </summary>
        public const string FixStrayStagingRowsSql = @"UPDATE d SET SybefenStoreNumber = m.SybefenStoreNumber
FROM SyrelinJDAImportData d
INNER JOIN #SyrelinStoreMap m ON m.PosStoreNumber = LTRIM(RTRIM(d.[Store]))
WHERE ISNULL(d.SybefenStoreNumber, 0) <> m.SybefenStoreNumber";

        /// <summary>
        /// The rn ranking decides which row survives per Sybefen number. A row whose POS number matches
        /// the map wins first, then a row that has a group, then the lowest id. Settings are copied
        /// onto rn = 1 before the rn &gt; 1 rows are retired; reversing these two updates would
        /// lose the copied values. MAX over the duplicates means that when several duplicates
        /// differ, the largest value wins.
        /// </summary>
        public const string ApplyToStoreManagerSql = @"SET NOCOUNT ON;
DECLARE @moved INT = 0, @filled INT = 0, @added INT = 0, @retired INT = 0;

IF OBJECT_ID('tempdb..#SyrelinSybefenRows') IS NOT NULL DROP TABLE #SyrelinSybefenRows;
SELECT s.StoreManagerInfoId, m.SybefenStoreNumber,
       ROW_NUMBER() OVER (PARTITION BY m.SybefenStoreNumber
                          ORDER BY CASE WHEN LTRIM(RTRIM(ISNULL(s.PosStoreNumber, ''))) = m.PosStoreNumber THEN 0 ELSE 1 END,
                                   CASE WHEN s.StoreGroupID IS NULL THEN 1 ELSE 0 END,
                                   s.StoreManagerInfoId) AS rn
INTO #SyrelinSybefenRows
FROM StoreManagerInfo s
INNER JOIN #SyrelinStoreMap m ON TRY_CAST(s.VendorStoreNumber AS INT) = m.SybefenStoreNumber
WHERE s.DeleteDate IS NULL;

UPDATE k SET StoreGroupID = ISNULL(k.StoreGroupID, c.StoreGroupID),
             ZoneNumberOverride = ISNULL(k.ZoneNumberOverride, c.ZoneNumberOverride),
             IgnoreRetailForGroupPrice = CASE WHEN k.IgnoreRetailForGroupPrice = 1 OR c.IgnoreRetailForGroupPrice = 1 THEN 1 ELSE 0 END,
             RSCCode = ISNULL(NULLIF(LTRIM(RTRIM(k.RSCCode)), ''), c.RSCCode),
             StoreName = ISNULL(NULLIF(LTRIM(RTRIM(k.StoreName)), ''), c.StoreName),
             LastUpdate = GETDATE()
FROM StoreManagerInfo k
INNER JOIN #SyrelinSybefenRows keep ON keep.StoreManagerInfoId = k.StoreManagerInfoId AND keep.rn = 1
INNER JOIN (SELECT r.SybefenStoreNumber,
                   MAX(s.StoreGroupID) AS StoreGroupID, MAX(s.ZoneNumberOverride) AS ZoneNumberOverride,
                   MAX(CAST(s.IgnoreRetailForGroupPrice AS INT)) AS IgnoreRetailForGroupPrice,
                   MAX(NULLIF(LTRIM(RTRIM(s.RSCCode)), '')) AS RSCCode,
                   MAX(NULLIF(LTRIM(RTRIM(s.StoreName)), '')) AS StoreName
            FROM #SyrelinSybefenRows r
            INNER JOIN StoreManagerInfo s ON s.StoreManagerInfoId = r.StoreManagerInfoId
            WHERE r.rn > 1
            GROUP BY r.SybefenStoreNumber) c ON c.SybefenStoreNumber = keep.SybefenStoreNumber
WHERE (k.StoreGroupID IS NULL AND c.StoreGroupID IS NOT NULL)
   OR (k.ZoneNumberOverride IS NULL AND c.ZoneNumberOverride IS NOT NULL)
   OR (k.IgnoreRetailForGroupPrice = 0 AND c.IgnoreRetailForGroupPrice = 1)
   OR (NULLIF(LTRIM(RTRIM(k.RSCCode)), '') IS NULL AND c.RSCCode IS NOT NULL)
   OR (NULLIF(LTRIM(RTRIM(k.StoreName)), '') IS NULL AND c.StoreName IS NOT NULL);

UPDATE s SET DeleteDate = GETDATE(), LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN #SyrelinSybefenRows r ON r.StoreManagerInfoId = s.StoreManagerInfoId AND r.rn > 1;
SET @retired = @@ROWCOUNT;

UPDATE s SET PosStoreNumber = m.PosStoreNumber, LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN #SyrelinStoreMap m ON TRY_CAST(s.VendorStoreNumber AS INT) = m.SybefenStoreNumber
INNER JOIN #SyrelinStoreMap other ON other.PosStoreNumber = LTRIM(RTRIM(s.PosStoreNumber))
WHERE s.DeleteDate IS NULL AND s.PosStoreCharOrdinal IS NULL
  AND other.SybefenStoreNumber <> m.SybefenStoreNumber;
SET @moved = @@ROWCOUNT;

;WITH Blank AS (
    SELECT s.StoreManagerInfoId, m.SybefenStoreNumber,
           ROW_NUMBER() OVER (PARTITION BY m.PosStoreNumber ORDER BY s.StoreManagerInfoId) AS rn
    FROM StoreManagerInfo s
    INNER JOIN #SyrelinStoreMap m ON LTRIM(RTRIM(s.PosStoreNumber)) = m.PosStoreNumber
    WHERE s.DeleteDate IS NULL AND NULLIF(LTRIM(RTRIM(s.VendorStoreNumber)), '') IS NULL
      AND NOT EXISTS (SELECT 1 FROM StoreManagerInfo x
                      WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.PosStoreNumber)) = m.PosStoreNumber
                        AND TRY_CAST(x.VendorStoreNumber AS INT) = m.SybefenStoreNumber))
UPDATE s SET VendorStoreNumber = CAST(b.SybefenStoreNumber AS NVARCHAR(50)), LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN Blank b ON b.StoreManagerInfoId = s.StoreManagerInfoId AND b.rn = 1;
SET @filled = @@ROWCOUNT;

INSERT INTO StoreManagerInfo (PosStoreNumber, VendorStoreNumber, Excluded, CreateDate, LastUpdate, IsNotFound)
SELECT m.PosStoreNumber, CAST(m.SybefenStoreNumber AS NVARCHAR(50)), 0, GETDATE(), GETDATE(), 0
FROM #SyrelinStoreMap m
WHERE NOT EXISTS (SELECT 1 FROM StoreManagerInfo x
                  WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.PosStoreNumber)) = m.PosStoreNumber
                    AND TRY_CAST(x.VendorStoreNumber AS INT) = m.SybefenStoreNumber);
SET @added = @@ROWCOUNT;

SELECT @moved AS Moved, @filled AS Filled, @added AS Added, @retired AS Retired;";

        /// <summary>
        /// Ensures the table exists and repairs POS ordinals in non-char mode, then runs
        /// RepairStoreManagerSql with a 600-second timeout. If the script yields no row, an empty
        /// result object is returned, so callers never receive null.
        /// </summary>
        public static async Task<SyrelinStoreManagerRepair> RepairStoreManagerAsync(Abstractions.IImportDatabaseService databaseService)
        {
            await StoreManagerInfoWriter.EnsureTableAsync(databaseService);
            // Runs after the table check and before the twin merge, which matches rows on trimmed
            // PosStoreNumber.
            await StoreManagerInfoWriter.RepairGenericPosOrdinalCorruptionAsync(databaseService, isEpicorCharBased: false);
            return await databaseService.QueryFirstOrDefaultAsync<SyrelinStoreManagerRepair>(RepairStoreManagerSql, commandTimeout: 600)
                   ?? new SyrelinStoreManagerRepair();
        }

        /// <summary>
        /// Returns the combined count of rows changed by the repair and by the grouping conversion.
        /// A result of 0 means neither step changed anything.
        /// </summary>
        public static async Task<int> PrepareStoreManagerAsync(
            Abstractions.IImportDatabaseService databaseService,
            Common.Services.IGlobalFileConfigService globalFileConfigService)
        {
            // The repair runs first so that retired twins already carry a DeleteDate.
            // ConvertGroupingSql ranks only live rows, so those twins cannot be chosen as the row
            // that receives the group.
            int changes = (await RepairStoreManagerAsync(databaseService)).Total;
            int grouped = await ConvertGroupingOnceAsync(databaseService, globalFileConfigService);
            changes += grouped;
            return changes;
        }

        /// <summary>
        /// Live rows whose StoreName is exactly two bytes get a NULL name. Next, each live row with
        /// a blank vendor number and a non-blank POS number is paired with one other live row that
        /// has the same trimmed POS number and a vendor number, preferring a row that has a group
        /// and then the lowest id. Rows with no such partner drop out of the CROSS APPLY. The kept
        /// row takes group and zone only where its own are null, and the ignore flag is ORed. For
        /// example, row 5 (POS "12", no vendor, group 3) and row 7 (POS "12", vendor "400", no
        /// group) give row 7 group 3, and row 5 is retired, so TwinsRetired is 1.
        /// </summary>
        public const string RepairStoreManagerSql = @"SET NOCOUNT ON;
DECLARE @names INT = 0, @twins INT = 0;

UPDATE StoreManagerInfo SET StoreName = NULL, LastUpdate = GETDATE()
WHERE DeleteDate IS NULL AND DATALENGTH(StoreName) = 2;
SET @names = @@ROWCOUNT;

IF OBJECT_ID('tempdb..#SyrelinTwins') IS NOT NULL DROP TABLE #SyrelinTwins;
SELECT t.StoreManagerInfoId AS TwinId, k.StoreManagerInfoId AS KeepId
INTO #SyrelinTwins
FROM StoreManagerInfo t
CROSS APPLY (SELECT TOP 1 k.StoreManagerInfoId
             FROM StoreManagerInfo k
             WHERE k.DeleteDate IS NULL AND k.StoreManagerInfoId <> t.StoreManagerInfoId
               AND LTRIM(RTRIM(k.PosStoreNumber)) = LTRIM(RTRIM(t.PosStoreNumber))
               AND NULLIF(LTRIM(RTRIM(k.VendorStoreNumber)), '') IS NOT NULL
             ORDER BY CASE WHEN k.StoreGroupID IS NULL THEN 1 ELSE 0 END, k.StoreManagerInfoId) k
WHERE t.DeleteDate IS NULL
  AND NULLIF(LTRIM(RTRIM(t.VendorStoreNumber)), '') IS NULL
  AND LEN(LTRIM(RTRIM(ISNULL(t.PosStoreNumber, '')))) > 0;

UPDATE k SET StoreGroupID = ISNULL(k.StoreGroupID, t.StoreGroupID),
             ZoneNumberOverride = ISNULL(k.ZoneNumberOverride, t.ZoneNumberOverride),
             IgnoreRetailForGroupPrice = CASE WHEN k.IgnoreRetailForGroupPrice = 1 OR t.IgnoreRetailForGroupPrice = 1 THEN 1 ELSE 0 END,
             LastUpdate = GETDATE()
FROM StoreManagerInfo k
INNER JOIN #SyrelinTwins w ON w.KeepId = k.StoreManagerInfoId
INNER JOIN StoreManagerInfo t ON t.StoreManagerInfoId = w.TwinId
WHERE (k.StoreGroupID IS NULL AND t.StoreGroupID IS NOT NULL)
   OR (k.ZoneNumberOverride IS NULL AND t.ZoneNumberOverride IS NOT NULL)
   OR (k.IgnoreRetailForGroupPrice = 0 AND t.IgnoreRetailForGroupPrice = 1);

UPDATE t SET DeleteDate = GETDATE(), LastUpdate = GETDATE()
FROM StoreManagerInfo t
INNER JOIN #SyrelinTwins w ON w.TwinId = t.StoreManagerInfoId;
SET @twins = @@ROWCOUNT;

SELECT @names AS NamesCleared, @twins AS TwinsRetired;";

        /// <summary>
        /// Shown keeps one live row per trimmed POS number, partitioned case-sensitively. It ranks
        /// rows by how many of vendor number and RSCCode are non-blank, then by newest LastUpdate,
        /// then by highest id. For example, row 10 (vendor "5", RSC "X", score 2) beats row 11
        /// (vendor "6", no RSC, score 1). Membership takes the lowest-ID StoreGroupDetail entry per
        /// POS number whose group exists. The winning row is updated only when its StoreGroupID is
        /// null or points at a missing group.
        /// </summary>
        public const string ConvertGroupingSql = @";WITH Shown AS (
    SELECT s.StoreManagerInfoId, LTRIM(RTRIM(s.PosStoreNumber)) AS PosStoreNumber,
           ROW_NUMBER() OVER (
               PARTITION BY LTRIM(RTRIM(s.PosStoreNumber)) COLLATE Latin1_General_CS_AS
               ORDER BY (CASE WHEN NULLIF(LTRIM(RTRIM(s.VendorStoreNumber)), '') IS NULL THEN 0 ELSE 1 END
                         + CASE WHEN NULLIF(LTRIM(RTRIM(s.RSCCode)), '') IS NULL THEN 0 ELSE 1 END) DESC,
                        s.LastUpdate DESC, s.StoreManagerInfoId DESC) AS rn
    FROM StoreManagerInfo s
    WHERE s.DeleteDate IS NULL AND LEN(LTRIM(RTRIM(ISNULL(s.PosStoreNumber, '')))) > 0),
Membership AS (
    SELECT LTRIM(RTRIM(d.POSStoreNumber)) AS PosStoreNumber, d.StoreGroups_ID,
           ROW_NUMBER() OVER (PARTITION BY LTRIM(RTRIM(d.POSStoreNumber)) ORDER BY d.ID) AS rn
    FROM StoreGroupDetail d
    INNER JOIN StoreGroups g ON g.ID = d.StoreGroups_ID
    WHERE LEN(LTRIM(RTRIM(ISNULL(d.POSStoreNumber, '')))) > 0)
UPDATE s SET StoreGroupID = mb.StoreGroups_ID, LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN Shown sh ON sh.StoreManagerInfoId = s.StoreManagerInfoId AND sh.rn = 1
INNER JOIN Membership mb ON mb.PosStoreNumber = sh.PosStoreNumber AND mb.rn = 1
WHERE s.StoreGroupID IS NULL OR NOT EXISTS (SELECT 1 FROM StoreGroups x WHERE x.ID = s.StoreGroupID)";

        public static async Task<int> ConvertGroupingOnceAsync(
            Abstractions.IImportDatabaseService databaseService,
            Common.Services.IGlobalFileConfigService globalFileConfigService)
        {
            await StoreManagerInfoWriter.EnsureTableAsync(databaseService);
            // A missing flag reads as false, so a fresh database always converts.
            bool done = await globalFileConfigService.GetValueAsync<bool>(
                "SETTINGS", "MIGRATIONS", MigrationKey, false, 0);
            // Keeps the original flag value, because done is overwritten below by the check for
            // displayable rows.
            bool converted = done;
            if (done)
            {
                // Counts live rows whose StoreGroupID resolves to an existing StoreGroups row.
                int displayable = await databaseService.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(*) FROM StoreManagerInfo m
INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
WHERE m.DeleteDate IS NULL");
                // With the flag set but zero such rows, done becomes false and the conversion runs
                // again.
                done = displayable > 0;
            }
            // Skips the conversion only when the flag is set and at least one live row has a valid
            // group.
            if (done) return 0;

            // Clamps a negative affected-row count to zero, so the sum in PrepareStoreManagerAsync
            // is never reduced.
            int written = Math.Max(0, await databaseService.ExecuteAsync(ConvertGroupingSql));
            // The flag is written only on the first conversion. A rerun triggered by the
            // displayable check leaves the existing flag as it is.
            if (!converted)
                await globalFileConfigService.SetValueAsync(
                    "SETTINGS", "MIGRATIONS", MigrationKey, "True");
            // Number of StoreManagerInfo rows whose group was set. It can be 0 even when the
            // conversion ran.
            return written;
        }
    }
}
