using AlveTro.Common.Enums;
using AlveTro.DataImport.Helpers;

namespace AlveTro.DataImport.Tests;

public class FenteBexQLHelperTests
{
    [Fact]
    public void TheStoreMainTableRebuildDropsAndCreatesTheTable()
    {
        // The call MainTableRebuildService makes for each store.
        var sql = FenteBexQLHelper.GetSQL(SQLOperationEnum.DropTableThenCreate, MM2TableEnum.MainTable_Table, "S1_mainTable");

        // Both statements must name the same bracketed per-store table in dbo.
        Assert.Contains("DROP TABLE [dbo].[S1_mainTable]", sql);
        Assert.Contains("CREATE TABLE [dbo].[S1_mainTable]", sql);
    }
}
