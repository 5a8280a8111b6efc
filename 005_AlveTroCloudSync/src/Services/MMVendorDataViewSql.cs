using AlveTro.Common.Models;

namespace AlveTro.CloudSync.Services
{
    /// <summary>
    /// Rewrites the embedded CreateOrReplaceMMVendorDataView.sql for a ObriTo store. The Do it Best script is
    /// the source of truth for every shared line - pricing, rounding, discounts - and this class changes only
    /// where a ObriTo store differs.
    /// </summary>
    /// <remarks>
    /// The fragments this matches sit inside the view's dynamic SQL, which is embedded in N'...' literals
    /// delimited by single quotes - none of the fragments below contains a single quote, so slotting SQL into
    /// them cannot end a string.
    /// </remarks>
    public static class MMVendorDataViewSql
    {
        /// <summary>
        /// Each fragment must match the script exactly, including its padding spaces, and appear
        /// only once, or Replace throws.
        /// </summary>
        private const string VendorFragment = "3                                           AS [Vendor],";
        private const string SkuFragment = "LTRIM(RTRIM(dc.SKUNum))                     AS [SKU],";
        private const string Level1Fragment = "CAST(rs_rp1.Rounded AS money)               AS [Level1],";
        private const string Level2Fragment = "CAST(rs_rp2.Rounded AS money)               AS [Level2],";
        private const string Level4Fragment = "CAST(np.Next2 AS money)                     AS [Level4],";
        private const string SourceFragment = "FROM [dbo].[DRAVEZACatalogRecords] dc";
        private const string WhereFragment = "WHERE dc.DeleteDate IS NULL";

        /// <param name="dravezaDefaultScript">The embedded CreateOrReplaceMMVendorDataView.sql, unchanged.</param>
        public static string Apply(string dravezaDefaultScript, MMVendorDataViewOptions options)
        {
            var sql = dravezaDefaultScript;

            // Both the catalog and the transition branches replace the SKU and source fragments,
            // so a shape with both set fails in Replace because the first rewrite removes the
            // fragment the second one needs.
            if (options.IsObriToCatalog)
            {
                sql = Replace(sql, VendorFragment, "2                                           AS [Vendor],");

                // A ObriTo store prices by ObriTo item number, through the Do it Best SKU cross-reference
                sql = Replace(sql, SkuFragment, "LTRIM(RTRIM(x.TVItemNum))                   AS [SKU],");
                sql = Replace(sql, SourceFragment,
@"FROM [dbo].[DRAVEZACatalogRecords] dc
-- A ObriTo store prices by ObriTo item number: the Do it Best SKU matching, every match
INNER JOIN [dbo].[TVDravezaSkuXref] x
    ON LTRIM(RTRIM(x.DravezaSkuNum)) = LTRIM(RTRIM(dc.SKUNum))
   AND x.DeleteDate IS NULL
");
            }

            // Each catalog row appears once for its own SKU and again for each POS key that maps
            // to it, so one item can produce several view rows.
            if (options.AcceptsObriToItemNumbers)
            {
                // A transitioned store's POS holds both SKU systems: the Do it Best SKU when the item is still
                // in Do it Best's system, the ObriTo item number once it has moved over. This JOIN keys each
                // catalog row by every POS SKU that maps to it.
                sql = Replace(sql, SkuFragment, "k.PosSku                                    AS [SKU],");
                sql = Replace(sql, SourceFragment,
@"FROM [dbo].[DRAVEZACatalogRecords] dc
-- A transitioned ObriTo store: every Do it Best SKU, plus each ObriTo item number still in its POS
-- through the Do it Best cross-reference, unless that number is itself a Do it Best SKU (the Do it Best SKU wins)
INNER JOIN (
    SELECT DISTINCT LTRIM(RTRIM(d.SKUNum)) AS PosSku, LTRIM(RTRIM(d.SKUNum)) AS DravezaSku
    FROM [dbo].[DRAVEZACatalogRecords] d
    WHERE d.DeleteDate IS NULL
    UNION ALL
    SELECT LTRIM(RTRIM(x.TVItemNum)), LTRIM(RTRIM(x.DravezaSkuNum))
    FROM [dbo].[TVDravezaSkuXref] x
    WHERE x.DeleteDate IS NULL
      AND NOT EXISTS (SELECT 1 FROM [dbo].[DRAVEZACatalogRecords] d2
                      WHERE d2.SKUNum = LTRIM(RTRIM(x.TVItemNum)) AND d2.DeleteDate IS NULL)
    UNION ALL
    -- The same ObriTo item number as an Epicor POS keys it, with an X in front (X802512). No Do it Best SKU
    -- and no ObriTo item number starts with X, so this key can never collide with either. CHAR(88) = X:
    -- this text runs inside EXEC(N...) and may not contain a quote.
    SELECT CHAR(88) + LTRIM(RTRIM(x.TVItemNum)), LTRIM(RTRIM(x.DravezaSkuNum))
    FROM [dbo].[TVDravezaSkuXref] x
    WHERE x.DeleteDate IS NULL
      AND NOT EXISTS (SELECT 1 FROM [dbo].[DRAVEZACatalogRecords] d3
                      WHERE d3.SKUNum = CHAR(88) + LTRIM(RTRIM(x.TVItemNum)) AND d3.DeleteDate IS NULL)
) k
    ON k.DravezaSku = LTRIM(RTRIM(dc.SKUNum))
");
            }

            // Done last so the new level expressions and the join are added whichever source
            // rewrite came before.
            if (options.UsesObriToLevels)
            {
                // Each level becomes its ObriTo Level, the pre-computed local level for the store's RSC,
                // where one exists; a SKU with none keeps the rounding-scheme level the Do it Best script computed.
                sql = Replace(sql, Level1Fragment, "CAST(CASE WHEN tv.SKUNum IS NULL THEN rs_rp1.Rounded ELSE tv.Level1 END AS money)  AS [Level1],");
                sql = Replace(sql, Level2Fragment, "CAST(CASE WHEN tv.SKUNum IS NULL THEN rs_rp2.Rounded ELSE tv.Level15 END AS money) AS [Level2],");
                sql = Replace(sql, Level4Fragment, "CAST(CASE WHEN tv.SKUNum IS NULL THEN np.Next2 ELSE tv.Level2 END AS money)        AS [Level4],");

                var tvJoin =
@"-- ObriTo variable pricing, calculated locally per DRAVEZA SKU and RSC (ObriToLevels)
LEFT JOIN [dbo].[ObriToLevels] tv
    ON tv.SKUNum = LTRIM(RTRIM(dc.SKUNum))
   AND tv.RSCNum = LTRIM(RTRIM(dc.RSCNum))

";
                // The join is placed just before the WHERE so it follows every join in the script,
                // including the source joins inserted above.
                sql = Replace(sql, WhereFragment, tvJoin + WhereFragment);
            }

            return sql;
        }

        private static string Replace(string sql, string fragment, string replacement)
        {
            // Checked before any matching, because a quote would end the N'...' literal that holds
            // the dynamic SQL.
            if (replacement.Contains('\''))
            {
                throw new InvalidOperationException(
                    "A view-shaping replacement contains a single quote, which would end the EXEC(N'...') string: " + replacement.Trim());
            }
            var at = sql.IndexOf(fragment, StringComparison.Ordinal);
            if (at < 0)
            {
                throw new InvalidOperationException(
                    $"CreateOrReplaceMMVendorDataView.sql no longer contains the fragment '{fragment.Trim()}' that the ObriTo view shaping rewrites. Update MMVendorDataViewSql with the script.");
            }
            // A second match would be rewritten too by string.Replace, so uniqueness is enforced
            // before replacing.
            if (sql.IndexOf(fragment, at + fragment.Length, StringComparison.Ordinal) >= 0)
            {
                throw new InvalidOperationException(
                    $"CreateOrReplaceMMVendorDataView.sql contains the fragment '{fragment.Trim()}' more than once.");
            }

            return sql.Replace(fragment, replacement);
        }
    }
}
