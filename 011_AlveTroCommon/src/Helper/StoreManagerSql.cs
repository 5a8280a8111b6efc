namespace AlveTro.Common.Helper;

/// <summary>
/// SQL expressions and queries that key <c>StoreManagerInfo</c> rows to stores, for the
/// Generic and Epicor POS flavors.
/// </summary>
public static class StoreManagerSql
{
    // ---------------------------------------------------------------------
    // Expression constants — one instance per flavor.
    // ---------------------------------------------------------------------

    /// <summary>
    /// The Generic join/store key over the <c>StoreManagerInfo</c> columns:
    /// the vendor store number when the row has one, otherwise the POS store
    /// number — trimmed, empty where both are blank.
    /// </summary>
    public const string GenericKeyExpr =
        "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(VendorStoreNumber,''))),''), LTRIM(RTRIM(ISNULL(PosStoreNumber,''))))";

    /// <summary>The Epicor twin of <see cref="GenericKeyExpr"/>: vendor number, else the POS number when it
    /// is alphanumeric, else the POS char ordinal.</summary>
    public const string EpicorKeyExpr =
        "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(VendorStoreNumber,''))),''), CASE WHEN LEN(LTRIM(RTRIM(ISNULL(PosStoreNumber,'')))) > 0 " +
        "          AND LTRIM(RTRIM(PosStoreNumber)) NOT LIKE '%[^A-Za-z0-9]%' " +
        "     THEN LTRIM(RTRIM(PosStoreNumber)) " +
        "     ELSE CAST(PosStoreCharOrdinal AS nvarchar(50)) END)";

    /// <summary>
    /// The Generic main-table key: POS store number first, vendor number as fallback.
    /// </summary>
    public const string GenericMainTableKeyExpr =
        "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(PosStoreNumber,''))),''), LTRIM(RTRIM(ISNULL(VendorStoreNumber,''))))";

    // ---------------------------------------------------------------------
    // StoreManagerInfo row queries.
    // ---------------------------------------------------------------------

    /// <summary>
    /// The live store rows, deduplicated in SQL: one row per (case-sensitive) POS store
    /// number, while rows without a POS number each stay. The most complete row wins
    /// (non-empty VendorStoreNumber/RSCCode count, then LastUpdate, then greatest Id).
    /// </summary>
    public const string LoadRowsSql =
        "WITH Ranked AS (\r\n" +
        "    SELECT *,\r\n" +
        "        ROW_NUMBER() OVER (\r\n" +
        "            PARTITION BY COALESCE(NULLIF(LTRIM(RTRIM(PosStoreNumber)), '') COLLATE Latin1_General_CS_AS,\r\n" +
        "                                  '#' + CAST(StoreManagerInfoId AS nvarchar(20)) COLLATE Latin1_General_CS_AS)\r\n" +
        "            ORDER BY\r\n" +
        "                (CASE WHEN NULLIF(LTRIM(RTRIM(VendorStoreNumber)), '') IS NULL THEN 0 ELSE 1 END\r\n" +
        "                 + CASE WHEN NULLIF(LTRIM(RTRIM(RSCCode)), '') IS NULL THEN 0 ELSE 1 END) DESC,\r\n" +
        "                LastUpdate DESC,\r\n" +
        "                StoreManagerInfoId DESC\r\n" +
        "        ) AS DedupRank\r\n" +
        "    FROM StoreManagerInfo\r\n" +
        "    WHERE DeleteDate IS NULL\r\n" +
        ")\r\n" +
        "SELECT * FROM Ranked\r\n" +
        "WHERE DedupRank = 1\r\n" +
        "ORDER BY ISNULL(PosStoreCharOrdinal, 0), TRY_CONVERT(INT, PosStoreNumber), PosStoreNumber";

    /// <summary>
    /// Group names that equal (after trimming) a POS or vendor store number on any live row.
    /// </summary>
    public const string GroupNamesCollidingWithStoreKeysSql =
        "SELECT sg.GroupName\r\n" +
        "FROM StoreGroups sg\r\n" +
        "WHERE LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0\r\n" +
        "  AND EXISTS (SELECT 1 FROM StoreManagerInfo m\r\n" +
        "              WHERE m.DeleteDate IS NULL\r\n" +
        "                AND (LTRIM(RTRIM(ISNULL(m.PosStoreNumber, ''))) = LTRIM(RTRIM(sg.GroupName))\r\n" +
        "                     OR LTRIM(RTRIM(ISNULL(m.VendorStoreNumber, ''))) = LTRIM(RTRIM(sg.GroupName))))\r\n" +
        "ORDER BY sg.GroupName";

    /// <summary>
    /// The store key expression for the flavor, optionally qualified with a table alias.
    /// </summary>
    /// <param name="isEpicor">True for the Epicor flavor key shape.</param>
    /// <param name="alias">Optional qualifying alias for the in-predicate columns.</param>
    public static string KeyExpr( bool isEpicor, string? alias = null )
    {
        var expr = isEpicor ? EpicorKeyExpr : GenericKeyExpr;
        // Qualify replaces column names as plain text, so the alias goes before every occurrence
        // in the expression.
        return string.IsNullOrEmpty( alias ) ? expr : Qualify( expr, alias! );
    }

    /// <summary>
    /// The parse-side store key: the POS char ordinal (ordinals above 255 folded to their
    /// Windows-1252 ordinal) as decimal text, else the trimmed POS store number, else
    /// <c>null</c>.
    /// </summary>
    public static string? CloudPosKey( int? posStoreCharOrdinal, string? posStoreNumber )
    {
        var o = posStoreCharOrdinal;
        // Ordinals above 255 are folded with a char cast, so values above 65535 are truncated
        // before folding.
        if( o is > 255 )
            o = PosStoreCharHelper.CharToWin1252Ordinal( (char)o.Value );
        if( o is not null )
            return o.Value.ToString();
        // A char ordinal, even zero, always wins over the store number.
        var pn = ( posStoreNumber ?? string.Empty ).Trim();
        return pn.Length == 0 ? null : pn;
    }

    /// <summary>
    /// The main-table key expression: Epicor uses <see cref="KeyExpr"/>, Generic uses
    /// <see cref="GenericMainTableKeyExpr"/>; optionally qualified with a table alias.
    /// </summary>
    public static string MainTableKeyExpr( bool isEpicor, string? alias = null )
    {
        if( isEpicor )
            return KeyExpr( true, alias );
        var expr = GenericMainTableKeyExpr;
        return string.IsNullOrEmpty( alias ) ? expr : Qualify( expr, alias! );
    }

    /// <summary>
    /// Eligibility predicate: the row's store key is non-empty.
    /// </summary>
    public static string EligiblePredicate( bool isEpicor, string? alias = null ) =>
        $"LEN({KeyExpr( isEpicor, alias )}) > 0";

    /// <summary>
    /// Store keys present only among excluded or deleted rows of
    /// <paramref name="storeManagerTable"/>, and not on any live, non-excluded row.
    /// </summary>
    public static string ExcludedKeysSql( string storeManagerTable, bool isEpicor ) =>
        $"SELECT {KeyExpr( isEpicor )} FROM [{storeManagerTable?.Replace( "]", "]]" )}] WHERE (Excluded = 1 OR DeleteDate IS NOT NULL) AND {EligiblePredicate( isEpicor )} " +
        $"EXCEPT SELECT {KeyExpr( isEpicor )} FROM [{storeManagerTable?.Replace( "]", "]]" )}] WHERE DeleteDate IS NULL AND Excluded = 0 AND {EligiblePredicate( isEpicor )}";

    /// <summary>Prefixes the store-key columns in <paramref name="expr"/> with <paramref name="alias"/>.</summary>
    private static string Qualify( string expr, string alias ) =>
        expr.Replace( "VendorStoreNumber", alias + ".VendorStoreNumber" )
            .Replace( "PosStoreNumber", alias + ".PosStoreNumber" )
            .Replace( "PosStoreCharOrdinal", alias + ".PosStoreCharOrdinal" );

    // ---------------------------------------------------------------------
    // Store → zone map SELECT.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Per-group zone over live, non-excluded, eligible rows: the highest non-zero
    /// ZoneNumberOverride when any exists, else the assigned zone when all rows agree on
    /// one, else 99999.
    /// </summary>
    public static readonly string GroupZonesSql =
        "SELECT MAX(m.VendorStoreNumber) AS SybefenStoreNumber, g.GroupName AS MMStoreNumber,\r\n" +
        "       CAST(COALESCE(MAX(NULLIF(m.ZoneNumberOverride, 0)),\r\n" +
        "                     CASE WHEN COUNT(*) = COUNT(NULLIF(m.ZoneNumberAssigned, 0))\r\n" +
        "                           AND MIN(NULLIF(m.ZoneNumberAssigned, 0)) = MAX(NULLIF(m.ZoneNumberAssigned, 0))\r\n" +
        "                          THEN MAX(NULLIF(m.ZoneNumberAssigned, 0)) END,\r\n" +
        "                     99999) AS varchar(10)) AS Zone\r\n" +
        "FROM StoreManagerInfo m\r\n" +
        "INNER JOIN StoreGroups g ON g.ID = m.StoreGroupID\r\n" +
        "WHERE m.DeleteDate IS NULL AND m.Excluded = 0 AND " + EligiblePredicate( true, "m" ) + "\r\n" +
        "GROUP BY g.GroupName;";
}
