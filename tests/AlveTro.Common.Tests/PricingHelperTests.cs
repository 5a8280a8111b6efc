using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Models;

namespace AlveTro.Common.Tests;

public class PricingHelperTests
{
    [Theory]
    [InlineData(3.455, 0.01, RoundingIncementStrategy.Closest, 3.46)]
    [InlineData(3.451, 0.05, RoundingIncementStrategy.Up, 3.50)]
    [InlineData(3.499, 0.05, RoundingIncementStrategy.Down, 3.45)]
    public void PriceRounding_rounds_to_the_increment(decimal value, decimal increment, RoundingIncementStrategy strategy, decimal expected)
    {
        Assert.Equal(expected, PriceRounding.RoundToIncrement(value, increment, strategy));
    }

    [Fact]
    public void PriceRounding_rejects_a_zero_increment()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => PriceRounding.RoundUpToIncrement(1m, 0m));
    }

    [Fact]
    public void RoundingSql_escapes_like_wildcards_and_quotes_the_stamped_step()
    {
        Assert.Equal(@"50\%\_off\[x]\\", RoundingSql.EscapeLikePattern(@"50%_off[x]\"));

        var parameters = RoundingSql.PsRuleTouchedParameterValues("A_B");
        Assert.Equal(@"%|A\_B|%", parameters.Pattern);
        Assert.Equal("A_B", parameters.Step);

        var sql = RoundingSql.StampUnpricedPsRuleSql("mainTable_1", "Joe's step", "FuturePrice * 2", "StoreNumber = '1'");
        Assert.Contains("SET PSRule = 'Joe''s step'", sql);
        Assert.Contains("WHERE NOT (ROUND(FuturePrice * 2, 2) > 0) AND (StoreNumber = '1')", sql);
    }

    [Fact]
    public void RoundingSql_plus_minus_matches_the_whole_level_range_and_keeps_the_scope()
    {
        const string scope = "SKU IN (SELECT SKU FROM Promo WHERE Active = 1)";
        var sql = RoundingSql.Rounding_PlusMinus_RoundingPoints("mainTable_1", "FuturePrice", "Std", scope, 1m, false);

        Assert.Contains("<= OriginalRounding.ToAmount", sql);
        Assert.Contains("WHERE " + scope + " AND ", sql);
    }

    [Fact]
    public void RoundingSql_percent_option_keeps_no_decreases()
    {
        var sql = RoundingSql.GetPlusMinusOptionSQL("mainTable_1", "x~ADDPERC5", "FuturePrice", "Std", "", true);

        Assert.Contains("THEN ISNULL([mainTable_1].CurrentPrice, 0)", sql);
    }

    [Fact]
    public void SchemeHasher_ignores_record_order_and_matches_levels_to_details()
    {
        var a = new GlobalFileConfig { Key = "A", Value = "1" };
        var b = new GlobalFileConfig { Key = "B", Value = "2" };
        Assert.Equal(RoundingSchemeHasher.CalculateConfigurationHash([a, b]), RoundingSchemeHasher.CalculateConfigurationHash([b, a]));

        var levels = new List<RoundingLevel> { new(0.01m, 0.99m, 0.99m), new(1.00m, 1.99m, 1.99m) };
        var details = new List<RoundingSchemeDetail>
        {
            new() { LevelIndex = 2, FromAmount = 1.00m, ToAmount = 1.99m, SetAmount = 1.99m },
            new() { LevelIndex = 1, FromAmount = 0.01m, ToAmount = 0.99m, SetAmount = 0.99m },
        };
        Assert.True(RoundingSchemeHasher.PointsMatch(levels, details));

        var checksum = RoundingSchemeHasher.CreateChecksum("S", [a, b], levels, 99999.99m);
        Assert.False(RoundingSchemeHasher.NeedsRegeneration(checksum, RoundingSchemeHasher.CalculateConfigurationHash([a, b])));
        Assert.True(RoundingSchemeHasher.NeedsRegeneration(checksum, RoundingSchemeHasher.CalculateConfigurationHash([a])));
        Assert.False(RoundingSchemeHasher.DatabaseOutOfSync(checksum, details));

        details[0].SetAmount = 1.89m;
        Assert.True(RoundingSchemeHasher.DatabaseOutOfSync(checksum, details));
        checksum.GenerationVersion = 1;
        Assert.True(RoundingSchemeHasher.NeedsRegeneration(checksum, checksum.ConfigurationHash));
    }

    [Theory]
    [InlineData("Margin 25%", true, 25)]
    [InlineData("margin 12.5", true, 12.5)]
    [InlineData("Margin 20-30", false, 0)]
    [InlineData("Markup 25", false, 0)]
    [InlineData("Margin 100", false, 0)]
    public void MarginNameParser_reads_one_margin_number(string name, bool ok, decimal percent)
    {
        Assert.Equal(ok, MarginNameParser.TryParseMarginPercent(name, out var parsed));
        Assert.Equal(percent, parsed);
    }
}
