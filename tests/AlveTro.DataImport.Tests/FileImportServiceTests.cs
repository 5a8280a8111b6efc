using AlveTro.Common.Enums;
using AlveTro.DataImport.Definitions;
using AlveTro.DataImport.Services;

namespace AlveTro.DataImport.Tests;

public class FileImportServiceTests
{
    [Fact]
    public void HistoryAliasAndDatedHeadersGetDistinctColumnNames()
    {
        var definition = PropelloDefinitions.GetDefinition(VendorTypeEnum.TorlaTec);

        var resolved = FileImportService.ResolveHeaders(definition,
            ["Item", "curr_month_less_0_sales_units", "Jan-24", "Feb-24"]);

        // The history alias and the month headers become H0, H1 and H2 in order, so no two columns
        // share a name.
        Assert.Equal(["Item", "H0", "H1", "H2"], resolved);
    }
}
