using System.Data;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using AlveTro.CloudSync.Services;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.CloudSync.Tests;

public class SyncFilterTests
{
    [Fact]
    public void In_PassesEveryValueAsATypedParameter()
    {
        var filter = SyncFilter.In("Zone", new[] { 1, 2 }, SqlDbType.Int);

        // One parameter per value, named @p_ plus the column plus the value's index, each with the
        // given SqlDbType.
        Assert.Equal("[Zone] IN (@p_Zone_0, @p_Zone_1)", filter.WhereSql);
        Assert.Equal(new object[] { 1, 2 }, filter.Parameters.Select(p => p.Value));
        Assert.All(filter.Parameters, p => Assert.Equal(SqlDbType.Int, p.SqlDbType));
    }

    [Fact]
    public void In_WithNoValues_MatchesNothing()
    {
        // SQL Server rejects an empty "IN ()", so an empty list becomes a condition that is always
        // false.
        Assert.Equal("1=0", SyncFilter.In("Zone", Array.Empty<int>(), SqlDbType.Int).WhereSql);
    }

    [Fact]
    public void And_DropsAnEmptySideAndKeepsParameterOrder()
    {
        var a = SyncFilter.Eq("Vendor", 3);
        var b = SyncFilter.In("Zone", new[] { 7 }, SqlDbType.Int);

        // An empty side is dropped without parentheses. Two real sides are each parenthesised so
        // an OR inside one cannot bind across the AND.
        Assert.Equal("[Vendor] = @p_Vendor", a.And(new SyncFilter()).WhereSql);
        var both = a.And(b);
        Assert.Equal("([Vendor] = @p_Vendor) AND ([Zone] IN (@p_Zone_0))", both.WhereSql);
        // Parameters keep the order of the sides: left first, then right.
        Assert.Equal(new[] { "@p_Vendor", "@p_Zone_0" }, both.Parameters.Select(p => p.ParameterName));
    }

    [Fact]
    public void LeadingZeroStrip_WrapsTheColumnAndKeepsValuesAsParameters()
    {
        var filter = WhereInParametersFactory.ForStringWithLeadingZeroStrip("StoreNumber", "6123", "7000").BuildFilter();

        // Casting the column to INT and back to text lets a stored "06123" match "6123". The
        // values themselves stay parameters and are not cast.
        Assert.Equal("CAST(CAST([StoreNumber] AS INT) AS VARCHAR(20)) IN (@p_StoreNumber_0, @p_StoreNumber_1)", filter.WhereSql);
        Assert.Equal(new object[] { "6123", "7000" }, filter.Parameters.Select(p => p.Value));
    }

    [Fact]
    public void FromStringArray_ConvertsToTheColumnType()
    {
        var parameters = WhereInParametersFactory.FromStringArray("Zone", new[] { "01", "2" }, SqlDbType.Int);

        Assert.Equal("Zone", parameters.ColumnName);
        // "01" becomes the integer 1; text that does not parse as the column type throws
        // FormatException when the parameters are built.
        Assert.Equal(new object[] { 1, 2 }, parameters.BuildFilter().Parameters.Select(p => p.Value));
        Assert.Throws<FormatException>(() => WhereInParametersFactory.FromStringArray("Zone", new[] { "x" }, SqlDbType.Int));
    }

    [Fact]
    public void BuildFilter_RefusesAnEmptyValueList()
    {
        // Unlike SyncFilter.In, which turns an empty list into 1=0, BuildFilter throws when no
        // values were given.
        Assert.Throws<InvalidOperationException>(() => WhereInParametersFactory.ForInt("Zone").BuildFilter());
    }
}

public class MMVendorDataViewSqlTests
{
    /// <summary>
    /// Apply finds the lines it rewrites by their exact text, so this script must keep the real
    /// script's fragments and spacing.
    /// </summary>
    private const string Script =
        "SELECT 3                                           AS [Vendor],\n" +
        "LTRIM(RTRIM(dc.SKUNum))                     AS [SKU],\n" +
        "CAST(rs_rp1.Rounded AS money)               AS [Level1],\n" +
        "CAST(rs_rp2.Rounded AS money)               AS [Level2],\n" +
        "CAST(np.Next2 AS money)                     AS [Level4],\n" +
        "FROM [dbo].[DRAVEZACatalogRecords] dc\n" +
        "WHERE dc.DeleteDate IS NULL";

    [Fact]
    public void TorlaTecShape_LeavesTheScriptAsIs()
    {
        // The TorlaTec default shape needs no rewrite and must return the input unchanged.
        Assert.Equal(Script, MMVendorDataViewSql.Apply(Script, MMVendorDataViewOptions.TorlaTecDefault));
    }

    [Fact]
    public void ObriToStore_KeysByItemNumberAndJoinsItsLevelsBeforeTheWhere()
    {
        var sql = MMVendorDataViewSql.Apply(Script, MMVendorDataViewOptions.ObriToDefault);

        Assert.StartsWith("SELECT 2 ", sql);
        Assert.Contains("LTRIM(RTRIM(x.TVItemNum))                   AS [SKU],", sql);
        Assert.Contains("INNER JOIN [dbo].[TVDravezaSkuXref] x", sql);
        Assert.Contains("ELSE tv.Level15 END AS money) AS [Level2],", sql);
        // The levels join has to come before the WHERE clause, or the view would not parse.
        Assert.True(sql.IndexOf("LEFT JOIN [dbo].[ObriToLevels] tv", StringComparison.Ordinal)
                    < sql.IndexOf("WHERE dc.DeleteDate IS NULL", StringComparison.Ordinal));
        // The result is placed inside EXEC(N'...'), so any single quote would end the literal.
        Assert.DoesNotContain('\'', sql);
    }

    [Fact]
    public void TransitionedStore_KeepsTorlaTecLevelsButAcceptsObriToItemNumbers()
    {
        var options = new MMVendorDataViewOptions(VendorTypeEnum.ObriTo, PriceLevelModelEnum.TorlaTec) { Transitioned = true };

        var sql = MMVendorDataViewSql.Apply(Script, options);

        Assert.Contains("k.PosSku                                    AS [SKU],", sql);
        Assert.Contains("CAST(rs_rp1.Rounded AS money)               AS [Level1],", sql);
        Assert.DoesNotContain("ObriToLevels", sql);
    }

    [Fact]
    public void AScriptWithoutOrWithARepeatedFragment_IsRefused()
    {
        var missing = Script.Replace("WHERE dc.DeleteDate IS NULL", "WHERE 1=1");
        // Each fragment must appear exactly once. Here it appears twice, which Apply must refuse
        // rather than rewrite only one copy.
        var repeated = Script + "\nWHERE dc.DeleteDate IS NULL";

        Assert.Throws<InvalidOperationException>(() => MMVendorDataViewSql.Apply(missing, MMVendorDataViewOptions.ObriToDefault));
        Assert.Throws<InvalidOperationException>(() => MMVendorDataViewSql.Apply(repeated, MMVendorDataViewOptions.ObriToDefault));
    }
}
