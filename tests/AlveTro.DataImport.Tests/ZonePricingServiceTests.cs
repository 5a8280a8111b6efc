using System.Reflection;
using AlveTro.Common.Models.DapperModels;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.DataImport.Tests;

public class ZonePricingServiceTests
{
    [Fact]
    public async Task StoreWhoseOnlyMatchUpHasNoValueKeepsIt()
    {
        // DispatchProxy.Create returns a MatchUpTable that implements IImportDatabaseService.
        // Every member the service calls lands in Invoke, and casting back gives access to the
        // rows.
        var db = DispatchProxy.Create<IImportDatabaseService, MatchUpTable>();
        var table = (MatchUpTable)(object)db;
        table.Rows.Add(new GlobalFileConfig { ID = 1, Section = "SETTINGS", Name = "STOREMATCHUP", Key = "1", Value = null });
        table.Rows.Add(new GlobalFileConfig { ID = 2, Section = "SETTINGS", Name = "STOREMATCHUP", Key = "2", Value = "2" });

        // The third dependency is null, so this path has to finish without touching it.
        var matchUps = await new ZonePricingService(NullLogger<ZonePricingService>.Instance, db, null!).GetStoreMatchUpsAsync();

        // Key "1" has a null Value and is still among the match-ups returned.
        Assert.Equal(["1", "2"], matchUps.Select(x => x.Key));
    }

    /// <summary>The GlobalFileConfig table in memory: the only calls GetStoreMatchUpsAsync makes.</summary>
    public class MatchUpTable : DispatchProxy
    {
        public List<GlobalFileConfig> Rows { get; } = [];

        /// <summary>
        /// Any other member throws. A new call from the service then fails the test instead of
        /// getting a silent default.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name switch
        {
            "get_UseStoreManagerInfo" => false,
            "FindAsync" => Task.FromResult<IEnumerable<GlobalFileConfig>>(Rows.ToList()),
            "DeleteAsync" => Task.FromResult(Rows.Remove((GlobalFileConfig)args![0]!)),
            _ => throw new NotSupportedException(method?.Name)
        };
    }
}
