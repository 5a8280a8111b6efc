using System.Text.RegularExpressions;
using AlveTro.DataImport.Helpers;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace AlveTro.DataImport.Tests;

public class MeltaNexTests
{
    [Fact]
    public void FalconColumnsMapOntoTheStoreTable()
    {
        var sql = MeltaNex.InsertInto_pos_store_StoreFromPOS_store_CurrentSQL(typeof(GarteLor.Falcon), "Store", "Falcon_7");
        var parts = sql.Split("SELECT");
        var targets = Regex.Matches(parts[0], @"\[Store\]\.\[(\w+)\]").Select(m => m.Groups[1].Value).ToList();
        var sources = Regex.Matches(parts[1], @"\[Falcon_7_current\]\.\[(\w+)\]").Select(m => m.Groups[1].Value).ToList();

        Assert.Equal(targets.Count, sources.Count);
        var map = targets.Zip(sources).ToDictionary(p => p.Second, p => p.First);
        Assert.Equal("CurrentPrice", map["Retail"]);
        Assert.Equal("StoreNumber", map["Store"]);
        Assert.Equal("AltSku", map["StockNumber"]);
        Assert.Equal("Location", map["RU"]);
        Assert.Equal("History12", map["H12"]);
        Assert.Equal("Sku", map["Sku"]);          // unmapped names keep their own name
        Assert.False(map.ContainsKey("PriceUM"));  // ignored by the layout
        Assert.Equal("Created", map["CreateDate"]);
        Assert.Contains("FROM [Falcon_7_current]", sql);
    }

    [Fact]
    public void StoreTempToMainTableInsertTakesUserE5FromItsOwnColumn()
    {
        var sql = MeltaNex.InsertStoreTempToMainTableSQL("Falcon_7_current", "Falcon_7_mainTable");

        Assert.Contains("[Falcon_7_current].[UserE4] as [UserE4]", sql);
        Assert.Contains("[Falcon_7_current].[UserE5] as [UserE5]", sql);
    }

    [Fact]
    public void StoreImportTableIsKeyedOnStoreAndSku()
    {
        var sql = MeltaNex.CreateImportTableFromTypeSQL(typeof(GarteLor.Falcon), "Falcon_7_current");

        Assert.Contains("CREATE TABLE [dbo].[Falcon_7_current]", sql);
        Assert.DoesNotContain("IDENTITY", sql);
        Assert.Matches(@"\[Sku\] \S+ NOT NULL", sql);
        Assert.Matches(@"\[Store\] \S+ NOT NULL", sql);
        Assert.Matches(@"\[Description\] \S+ NULL", sql);
        Assert.Matches(@"PRIMARY KEY CLUSTERED\s*\(\s*\[Sku\], \[Store\]", sql);
    }

    [Fact]
    public void StoreTableHelpersQuoteNamesAndTakeValuesAsParameters()
    {
        Assert.Equal("SELECT [Store] FROM [Falcon_bcp] GROUP BY [Store]",
            Regex.Replace(MeltaNex.StoreListFromImportTableSQL("Falcon_bcp"), @"\s+", " ").Trim());
        Assert.Contains("TRUNCATE TABLE [odd]]name]", MeltaNex.TruncateTableIfExistsSQL("odd]name"));
        Assert.Contains("OBJECT_ID(N'[o''dd]]name]', 'U')", MeltaNex.TableExistsEquals1SQL("o'dd]name"));

        var queue = MeltaNex.UpdateStoresToProcessSQL();
        Assert.Contains("CREATE TABLE [dbo].[StoresToProcess]", queue);
        Assert.Contains("WHERE [StoreNumber] = @StoreNumber", queue);
        Assert.Contains("VALUES (@StoreNumber, @MappingName, @CurrentDate)", queue);
        Assert.DoesNotContain("'", queue[queue.IndexOf("UPDATE")..]);
    }

    [Fact]
    public void StoreToMainTableInsertAndStoreQueueParseAsTSql()
    {
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        foreach (var sql in new[] { MeltaNex.InsertStoreTempToMainTableSQL("Falcon_7_current", "Falcon_7_mainTable", useNoLock: true), MeltaNex.UpdateStoresToProcessSQL() })
        {
            parser.Parse(new StringReader(sql), out var errors);
            Assert.Empty(errors);
        }
    }

    [Fact]
    public void MergeUpdatesARowWhoseOnlyChangeIsToOrFromNull()
    {
        var sql = MeltaNex.MergeImportToCurrent(typeof(GarteLor.Falcon), "Falcon_7");
        new TSql160Parser(initialQuotedIdentifiers: true).Parse(new StringReader(sql), out var errors);
        Assert.Empty(errors);

        var changeTest = sql[sql.IndexOf("WHEN MATCHED AND")..sql.IndexOf("THEN UPDATE")];
        Assert.Contains("EXISTS (SELECT T.[Description] EXCEPT SELECT S.[Description])", changeTest);
        Assert.DoesNotContain("<>", changeTest); // <> is never true when either side is NULL
    }

    [Fact]
    public void SyreLin2TablesAreKeyedOnSkuAndStoreNumber()
    {
        Assert.Matches(@"PRIMARY KEY CLUSTERED\s*\(\s*\[Sku\], \[StoreNumber\]", MeltaNex.CreateImportTableFromTypeSQL(typeof(GarteLor.SyreLin_2), "SyreLin_2_import"));
        Assert.Matches(@"ON\( S\.\[Sku\] = T\.\[Sku\]\s*AND S\.\[StoreNumber\] = T\.\[StoreNumber\] \)", MeltaNex.MergeImportToCurrent(typeof(GarteLor.SyreLin_2), "SyreLin_2"));
    }
}
