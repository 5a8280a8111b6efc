namespace AlveTro.Services;

/// <summary>
/// SQL text used when searching the DRAVEZA catalog (no vendor subquery).
/// </summary>
public static class CatalogLookupSql
{
    public const string DravezaSearch = """
        SELECT TOP 25 SKUNum AS Sku, Description
        FROM [DRAVEZACatalogRecords]
        WHERE DeleteDate IS NULL
          AND (SKUNum LIKE @pattern OR Description LIKE @pattern)
        ORDER BY CASE WHEN SKUNum LIKE @prefixPattern THEN 0 ELSE 1 END, SKUNum
        """;

    /// <summary>
    /// Catalog search that also matches per-vendor item numbers (TVItemNum) in
    /// TVDravezaSkuXref, not just the Sku/Description. Requires the TVDravezaSkuXref
    /// table to be present locally - use <see cref="DravezaSearch"/> as a fallback whenever this
    /// query fails.
    ///
    /// A TVItemNum row only counts as a match if its DravezaSkuNum still resolves to a live
    /// (non-deleted) DRAVEZA catalog row, since the xref rows are inner-joined to the catalog.
    /// </summary>
    public const string DravezaSearchWithObriToItemNumbers = """
        SELECT TOP 25 Sku, Description, ObriToItemNumber
        FROM (
            SELECT dc.SKUNum AS Sku, dc.Description, CAST(NULL AS nvarchar(50)) AS ObriToItemNumber, 1 AS MatchRank
            FROM [DRAVEZACatalogRecords] dc
            WHERE dc.DeleteDate IS NULL
              AND (dc.SKUNum LIKE @pattern OR dc.Description LIKE @pattern)
            UNION ALL
            SELECT dc.SKUNum, dc.Description, LTRIM(RTRIM(x.TVItemNum)), 0
            FROM [TVDravezaSkuXref] x
            INNER JOIN [DRAVEZACatalogRecords] dc
                ON dc.SKUNum = LTRIM(RTRIM(x.DravezaSkuNum)) AND dc.DeleteDate IS NULL
            WHERE x.DeleteDate IS NULL
              AND x.TVItemNum LIKE @pattern
        ) q
        ORDER BY MatchRank,
                 CASE WHEN ISNULL(ObriToItemNumber, Sku) LIKE @prefixPattern THEN 0 ELSE 1 END,
                 ISNULL(ObriToItemNumber, Sku)
        """;

    /// <summary>
    /// Resolves a per-vendor item number (TVItemNum) to its DRAVEZA catalog Sku, if xref data exists.
    /// Requires TVDravezaSkuXref to be present locally, same caveat as
    /// <see cref="DravezaSearchWithObriToItemNumbers"/>.
    /// </summary>
    public const string ResolveObriToItemNumber = """
        SELECT TOP 1 LTRIM(RTRIM(x.DravezaSkuNum)) AS DravezaSku
        FROM [TVDravezaSkuXref] x
        WHERE x.DeleteDate IS NULL AND x.TVItemNum = @tvItemNumber
        ORDER BY x.DravezaSkuNum
        """;

    /// <summary>
    /// All live TVItemNum values cross-referenced to a given DRAVEZA Sku (usually one, but can be
    /// more than one).
    /// Requires TVDravezaSkuXref to be present locally, same caveat as
    /// <see cref="DravezaSearchWithObriToItemNumbers"/>.
    /// </summary>
    public const string ObriToItemNumbersForDravezaSku = """
        SELECT LTRIM(RTRIM(x.TVItemNum)) AS TvItemNumber
        FROM [TVDravezaSkuXref] x
        WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.DravezaSkuNum)) = @sku
        ORDER BY x.TVItemNum
        """;
}
