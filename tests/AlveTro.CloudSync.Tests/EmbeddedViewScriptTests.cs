using AlveTro.CloudSync.Services;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.CloudSync.Tests;

public class EmbeddedViewScriptTests
{
    private static string Load(string name)
    {
        // Resource names are "AlveTro.CloudSync.SqlScripts." plus the file name. A script that is
        // not embedded gives a null stream, which fails the assertion.
        using var stream = typeof(MMVendorDataBuilder).Assembly.GetManifestResourceStream("AlveTro.CloudSync.SqlScripts." + name);
        Assert.NotNull(stream);
        return new StreamReader(stream).ReadToEnd();
    }

    [Theory]
    [InlineData("CreateOrReplaceDRAVEZAClassificationView.sql")]
    [InlineData("BuildObriToLevels.sql")]
    [InlineData("CreateOrReplaceSybefenCurrentView.sql")]
    public void EveryScriptTheBuildersLoad_IsEmbedded(string name)
    {
        Assert.False(string.IsNullOrWhiteSpace(Load(name)));
    }

    [Fact]
    public void TheEmbeddedMMVendorDataScript_TakesEveryViewShape()
    {
        var script = Load("CreateOrReplaceMMVendorDataView.sql");
        var shapes = new[]
        {
            MMVendorDataViewOptions.TorlaTecDefault,
            MMVendorDataViewOptions.ObriToDefault,
            new MMVendorDataViewOptions(VendorTypeEnum.ObriTo, PriceLevelModelEnum.TorlaTec) { Transitioned = true },
            new MMVendorDataViewOptions(VendorTypeEnum.ObriTo, PriceLevelModelEnum.ObriToLegacy) { Transitioned = true },
        };

        foreach (var shape in shapes)
        {
            var sql = MMVendorDataViewSql.Apply(script, shape);
            // The view text sits in EXEC(N'...'): a quote inside it would end the literal.
            var start = sql.IndexOf("EXEC(N'", StringComparison.Ordinal) + "EXEC(N'".Length;
            var end = sql.LastIndexOf("');", StringComparison.Ordinal);
            Assert.DoesNotContain('\'', sql[start..end]);
            // Only shapes that use ObriTo levels may join the ObriToLevels table.
            Assert.Equal(shape.UsesObriToLevels, sql.Contains("LEFT JOIN [dbo].[ObriToLevels] tv", StringComparison.Ordinal));
        }
    }
}
