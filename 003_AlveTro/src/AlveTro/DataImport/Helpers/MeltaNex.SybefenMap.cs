namespace AlveTro.DataImport.Helpers
{
    public static partial class MeltaNex
    {
        /// <summary>
        /// Overlays the MAP/IMAP prices of SybefenMappPricingRecords onto a main table by SKU
        /// (alias <c>main</c>); rows without a MAPP record get NULL prices. A no-op when the table
        /// lacks the Sybefen_MapPriceAmt column. <paramref name="additionalWhere"/> is appended to
        /// the WHERE as is, so it starts with " AND " and uses the alias, e.g. " AND main.[StoreNumber] = '2'".
        /// </summary>
        public static string UpdateSybefenMapPricing(string mainTableName, string additionalWhere = "") => $@"IF OBJECT_ID('[{mainTableName}]', 'U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[{mainTableName}]') AND name = 'Sybefen_MapPriceAmt')
BEGIN
    EXEC(N'" + ($@"UPDATE main
    SET Sybefen_MapPriceAmt = map.MapPriceAmt,
        Sybefen_ImapPriceAmt = map.ImapPriceAmt,
        Sybefen_MapLastUpdate = map.LastUpdate
    FROM [{mainTableName}] main
    LEFT JOIN [SybefenMappPricingRecords] map ON map.[SybefenStockNum] = main.SKU
    WHERE 1 = 1{additionalWhere}").Replace("'", "''") + @"')
END";
    }
}
