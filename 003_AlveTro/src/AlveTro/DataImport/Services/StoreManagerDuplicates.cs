/*
 * Finds and merges StoreManagerInfo rows that refer to the same store, and reports vendor and POS
 * numbering clashes among rows already loaded. PosKey and Normalize make padded and unpadded
 * numbers compare equal, and VendorOwnedElsewhere, VendorConflicts and SameStoreWrittenTwoWays
 * group or compare rows by those keys. The merge SQL rebuilds the same POS key inside the
 * database: it strips quotes, trims, and turns all-digit values into numbers. MergeAsync runs that
 * SQL only for POS types that AppliesTo accepts, and returns how many rows were retired.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.DataImport.Abstractions;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Static helpers with no state; the callers pass in the rows or the database service on each call.
/// </summary>
public static class StoreManagerDuplicates
{
    /// <summary>
    /// Ranks live, non-character rows by POS key; the keeper is the row with the most of vendor
    /// number and RSC filled, then the latest LastUpdate, then the highest id. A twin is retired if
    /// it is spelled exactly like its keeper, or if the Store table exists and no data uses the
    /// twin's spelling. If Store is missing, "16" and "00016" are both kept. Blank keeper fields
    /// are filled from its twins, but the vendor number is copied only when the twins agree on one
    /// value. A row with a vendor number but no POS number then folds into the one live row with
    /// that vendor number.
    /// </summary>
    public const string MergeDuplicateStoreRowsSql = """
SET XACT_ABORT ON;
IF OBJECT_ID('StoreManagerInfo') IS NULL RETURN;
DECLARE @now datetime = GETDATE();
IF OBJECT_ID('tempdb..#twins') IS NOT NULL DROP TABLE #twins;
IF OBJECT_ID('tempdb..#placeholders') IS NOT NULL DROP TABLE #placeholders;
IF OBJECT_ID('tempdb..#withData') IS NOT NULL DROP TABLE #withData;
-- POS store numbers that have data: a row written this way is never retired for a differently written keeper.
CREATE TABLE #withData (Pos nvarchar(100) COLLATE Latin1_General_CS_AS PRIMARY KEY);
DECLARE @storeKnown bit = CASE WHEN OBJECT_ID('Store') IS NULL THEN 0 ELSE 1 END;
IF @storeKnown = 1
    INSERT #withData SELECT DISTINCT LTRIM(RTRIM(StoreNumber)) FROM [Store] WHERE NULLIF(LTRIM(RTRIM(StoreNumber)), '') IS NOT NULL;
BEGIN TRAN;

WITH Ranked AS (
    SELECT StoreManagerInfoId,
           LTRIM(RTRIM(PosStoreNumber)) COLLATE Latin1_General_CS_AS AS PosRaw,
           (COALESCE(CASE WHEN LTRIM(RTRIM(REPLACE(PosStoreNumber, CHAR(34), ''))) NOT LIKE '%[^0-9]%'
                                   THEN CAST(TRY_CONVERT(bigint, LTRIM(RTRIM(REPLACE(PosStoreNumber, CHAR(34), '')))) AS nvarchar(50)) END,
                              LTRIM(RTRIM(REPLACE(PosStoreNumber, CHAR(34), ''))))) COLLATE Latin1_General_CS_AS AS PosKey,
           ROW_NUMBER() OVER (
               PARTITION BY (COALESCE(CASE WHEN LTRIM(RTRIM(REPLACE(PosStoreNumber, CHAR(34), ''))) NOT LIKE '%[^0-9]%'
                                   THEN CAST(TRY_CONVERT(bigint, LTRIM(RTRIM(REPLACE(PosStoreNumber, CHAR(34), '')))) AS nvarchar(50)) END,
                              LTRIM(RTRIM(REPLACE(PosStoreNumber, CHAR(34), ''))))) COLLATE Latin1_General_CS_AS
               ORDER BY
                   (CASE WHEN NULLIF(LTRIM(RTRIM(VendorStoreNumber)), '') IS NULL THEN 0 ELSE 1 END
                    + CASE WHEN NULLIF(LTRIM(RTRIM(RSCCode)), '') IS NULL THEN 0 ELSE 1 END) DESC,
                   LastUpdate DESC,
                   StoreManagerInfoId DESC) AS Rn
    FROM StoreManagerInfo
    WHERE DeleteDate IS NULL AND PosStoreCharOrdinal IS NULL AND NULLIF(LTRIM(RTRIM(PosStoreNumber)), '') IS NOT NULL
)
SELECT k.StoreManagerInfoId AS KeepId, t.StoreManagerInfoId AS TwinId
INTO #twins
FROM Ranked k JOIN Ranked t ON t.PosKey = k.PosKey AND k.Rn = 1 AND t.Rn > 1
WHERE t.PosRaw = k.PosRaw
   OR (@storeKnown = 1 AND NOT EXISTS (SELECT 1 FROM #withData d WHERE d.Pos = t.PosRaw));

UPDATE k SET
    VendorStoreNumber  = COALESCE(NULLIF(LTRIM(RTRIM(k.VendorStoreNumber)), ''), f.Vendor),
    RSCCode            = COALESCE(NULLIF(LTRIM(RTRIM(k.RSCCode)), ''), f.Rsc),
    StoreName          = COALESCE(NULLIF(LTRIM(RTRIM(k.StoreName)), ''), f.Name),
    StoreGroupID       = COALESCE(k.StoreGroupID, f.GroupId),
    ZoneNumberAssigned = COALESCE(k.ZoneNumberAssigned, f.ZoneAssigned),
    ZoneNumberOverride = COALESCE(k.ZoneNumberOverride, f.ZoneOverride),
    LastUpdate = @now
FROM StoreManagerInfo k
JOIN (SELECT p.KeepId,
             CASE WHEN COUNT(DISTINCT NULLIF(LTRIM(RTRIM(t.VendorStoreNumber)), '')) = 1
                  THEN MAX(NULLIF(LTRIM(RTRIM(t.VendorStoreNumber)), '')) END AS Vendor,
             MAX(NULLIF(LTRIM(RTRIM(t.RSCCode)), '')) AS Rsc,
             MAX(NULLIF(LTRIM(RTRIM(t.StoreName)), '')) AS Name,
             MAX(t.StoreGroupID) AS GroupId,
             MAX(t.ZoneNumberAssigned) AS ZoneAssigned,
             MAX(t.ZoneNumberOverride) AS ZoneOverride
      FROM #twins p JOIN StoreManagerInfo t ON t.StoreManagerInfoId = p.TwinId
      GROUP BY p.KeepId) f ON f.KeepId = k.StoreManagerInfoId;

UPDATE StoreManagerInfo SET DeleteDate = @now, LastUpdate = @now
WHERE StoreManagerInfoId IN (SELECT TwinId FROM #twins);

SELECT ph.StoreManagerInfoId AS PlaceholderId, MIN(r.StoreManagerInfoId) AS KeepId
INTO #placeholders
FROM StoreManagerInfo ph
JOIN StoreManagerInfo r
  ON r.DeleteDate IS NULL AND r.PosStoreCharOrdinal IS NULL
 AND NULLIF(LTRIM(RTRIM(r.PosStoreNumber)), '') IS NOT NULL
 AND LTRIM(RTRIM(r.VendorStoreNumber)) = LTRIM(RTRIM(ph.VendorStoreNumber))
WHERE ph.DeleteDate IS NULL AND ph.PosStoreCharOrdinal IS NULL
  AND NULLIF(LTRIM(RTRIM(ph.PosStoreNumber)), '') IS NULL
  AND NULLIF(LTRIM(RTRIM(ph.VendorStoreNumber)), '') IS NOT NULL
GROUP BY ph.StoreManagerInfoId
HAVING COUNT(*) = 1;

UPDATE k SET
    RSCCode            = COALESCE(NULLIF(LTRIM(RTRIM(k.RSCCode)), ''), NULLIF(LTRIM(RTRIM(ph.RSCCode)), '')),
    StoreName          = COALESCE(NULLIF(LTRIM(RTRIM(k.StoreName)), ''), NULLIF(LTRIM(RTRIM(ph.StoreName)), '')),
    StoreGroupID       = COALESCE(k.StoreGroupID, ph.StoreGroupID),
    ZoneNumberAssigned = COALESCE(k.ZoneNumberAssigned, ph.ZoneNumberAssigned),
    ZoneNumberOverride = COALESCE(k.ZoneNumberOverride, ph.ZoneNumberOverride),
    LastUpdate = @now
FROM StoreManagerInfo k
JOIN #placeholders p ON p.KeepId = k.StoreManagerInfoId
JOIN StoreManagerInfo ph ON ph.StoreManagerInfoId = p.PlaceholderId;

UPDATE StoreManagerInfo SET DeleteDate = @now, LastUpdate = @now
WHERE StoreManagerInfoId IN (SELECT PlaceholderId FROM #placeholders);

SELECT (SELECT COUNT(*) FROM #twins) + (SELECT COUNT(*) FROM #placeholders) AS Merged;
COMMIT;
""";

    /// <summary>
    /// Every POS type not listed here, including values added to the enum later, gets duplicate
    /// merging.
    /// </summary>
    public static bool AppliesTo(PointOfSaleSystemTypeEnum pos) => pos switch
    {
        PointOfSaleSystemTypeEnum.XenialRetail  => false,
        PointOfSaleSystemTypeEnum.RetailPro     => false,
        PointOfSaleSystemTypeEnum.RetailProFTP  => false,
        _ => true,
    };

    public static async Task<int> MergeAsync(IImportDatabaseService databaseService, PointOfSaleSystemTypeEnum pos)
    {
        if (!AppliesTo(pos))
        {
            return 0;
        }
        // A null scalar, as when the batch returns early because the table is missing, is reported
        // as 0 merged rows.
        return await databaseService.ExecuteScalarAsync<int?>(MergeDuplicateStoreRowsSql) ?? 0;
    }

    /// <summary>
    /// True when another live row already owns this numeric Vendor store number while carrying a
    /// *different* PosStoreNumber — i.e. the Vendor number has been used for two different physical
    /// stores.
    ///
    /// Leading zeros are not significant: "0123" and "123" are the same store.
    /// </summary>
    public static bool VendorOwnedElsewhere(
        IEnumerable<StoreManagerInfo> rows, string? vendorStoreNumber, string? posStoreNumber, int? exceptRowId = null)
    {
        // Vendor numbers compare with leading zeros removed, so "0123" and "123" give the same
        // key.
        var vendor = Normalize(vendorStoreNumber);
        // A blank vendor number cannot clash with anything.
        if (vendor.Length == 0)
        {
            return false;
        }
        // The POS number is keyed so that "007" on one row and "7" on another count as the same
        // store, not as another owner.
        var pos = PosKey(posStoreNumber);
        // exceptRowId lets the caller leave out the row being edited. Rows with no POS key, such
        // as placeholders that carry only a vendor number, never count as owners.
        return rows.Any(r =>
            r.DeleteDate is null && !r.Excluded
            && r.StoreManagerInfoId != exceptRowId
            && Normalize(r.VendorStoreNumber) == vendor
            && PosKey(r.PosStoreNumber).Length > 0
            && !string.Equals(PosKey(r.PosStoreNumber), pos, StringComparison.Ordinal));
    }

    /// <summary>
    /// Vendor store numbers that are claimed by more than one physical store. Each tuple is the
    /// normalized Vendor number and the POS store numbers (as keys) that claim it. Live,
    /// non-character rows only.
    /// </summary>
    public static IReadOnlyList<(string Vendor, IReadOnlyList<string> PosKeys)> VendorConflicts(IEnumerable<StoreManagerInfo> rows)
    {
        // Example: vendor "0123" on POS "7", and "123" on POS "007", share key "7" and do not
        // clash. Add "123" on POS "8" and the result is ("123", ["7", "8"]).
        var conflicts = new List<(string, IReadOnlyList<string>)>();
        // Groups and spellings are sorted ordinally, so repeated calls list conflicts in the same
        // order.
        conflicts.AddRange(rows
            .Where(r => r.DeleteDate is null && !r.Excluded && r.PosStoreCharOrdinal is null
                        && Normalize(r.VendorStoreNumber).Length > 0 && PosKey(r.PosStoreNumber).Length > 0)
            .GroupBy(r => Normalize(r.VendorStoreNumber))
            .Select(g => (Vendor: g.Key, PosKeys: (IReadOnlyList<string>)g.Select(r => PosKey(r.PosStoreNumber)).Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).ToList()))
            .Where(c => c.PosKeys.Count > 1)
            .OrderBy(c => c.Vendor, StringComparer.Ordinal));
        // Empty when no vendor key is claimed by two or more distinct POS keys.
        return conflicts;
    }

    /// <summary>
    /// Normalized form of a POS store number for matching: trimmed, with any all-digit value
    /// canonicalized (leading zeros dropped) so "0123" and "123" — the same store — compare equal.
    /// Character (non-numeric) values are returned as-is. The merge SQL applies the same rule.
    /// </summary>
    public static string PosKey(string? posStoreNumber)
    {
        // Double quotes are removed before trimming, matching REPLACE(..., CHAR(34), '') in the
        // merge SQL.
        var s = (posStoreNumber ?? string.Empty).Replace("\"", "").Trim();
        // NumberStyles.None rejects signs and inner spaces, so "00016" gives "16" while "A12" and
        // "-5" stay as they are. A digit string too long for a long fails to parse and is kept as
        // written, like TRY_CONVERT in the SQL.
        return s.Length > 0 && s.All(char.IsAsciiDigit) && long.TryParse(
            s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : s;
    }

    /// <summary>
    /// POS store numbers stored in more than one form, such as one row written "16" and another
    /// written "00016". Each inner list is the distinct raw spellings, ready for a warning.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> SameStoreWrittenTwoWays(IEnumerable<StoreManagerInfo> rows) =>
        rows.Where(r => r.DeleteDate is null && r.PosStoreCharOrdinal is null && PosKey(r.PosStoreNumber).Length > 0)
            .GroupBy(r => PosKey(r.PosStoreNumber))
            .Select(g => (IReadOnlyList<string>)g.Select(r => r.PosStoreNumber.Trim()).Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).ToList())
            .Where(forms => forms.Count > 1)
            .ToList();

    // Vendor numbers may be left-padded, so "0123" and "123" name the same store. A value that is
    // zeros only becomes "0", so it never trims to empty.
    internal static string Normalize(string? vendor)
    {
        // A null input is treated as empty and yields "".
        var trimmed = (vendor ?? string.Empty).Trim();
        // Examples: "0123" gives "123", "000" gives "", and "" gives "". Case is left as it is.
        var stripped = trimmed.TrimStart('0');
        // An all-zero value such as "000" becomes "0", so a real store zero is not mistaken for a
        // blank vendor number.
        return stripped.Length == 0 && trimmed.Length > 0 ? "0" : stripped;
    }
}
