using AlveTro.CloudSync.Helpers;

namespace AlveTro.CloudSync.Tests;

public class RowVersionProbeTests
{
    [Fact]
    public void MaxRowVersionProbe_ReadsTheCommittedMaximumWithinTheSourceFilter()
    {
        var cfg = new RowVersionSyncConfig
        {
            SourceConnectionString = "", TargetConnectionString = "",
            SourceTable = "[dbo].[Zones]", TargetTable = "[dbo].[Zones]",
            RowVersionColumn = "RowVersion", DeleteDateColumn = "DeleteDate",
            KeyColumns = new[] { "id" }, Columns = new[] { "id", "RowVersion" },
            SourceFilter = SyncFilter.Eq("Vendor", 3),
            EnableMaxRowVersionProbe = true
        };

        // Rowversions at or above MIN_ACTIVE_ROWVERSION() may still belong to open transactions,
        // so the probe only reads below it. The source filter is ANDed in its own parentheses, and
        // line endings are normalised so the test passes on any platform.
        Assert.Equal("SELECT MAX(CAST([RowVersion] AS varbinary(8)))\nFROM [dbo].[Zones]\nWHERE [RowVersion] < MIN_ACTIVE_ROWVERSION() AND ([Vendor] = @p_Vendor);",
            RowVersionTableSync.BuildMaxRowVersionProbeSql(cfg).Replace("\r\n", "\n"));
    }
}
