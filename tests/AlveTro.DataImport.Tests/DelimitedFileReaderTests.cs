using AlveTro.DataImport.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.DataImport.Tests;

public class DelimitedFileReaderTests
{
    private readonly DelimitedFileReader reader = new(NullLogger<DelimitedFileReader>.Instance);

    [Fact]
    public async Task QuotedFieldKeepsItsDelimiterAndLosesItsQuotes()
    {
        using var files = new TempFiles();
        // The quoted description holds a comma that must not split the row, and the empty field in
        // the second row must read as DBNull, not an empty string.
        var path = files.Write("items.csv", "Sku,\"Description\",Price", "100,\"Hammer, claw\",9.99", "101,,1.00");

        var headers = await reader.ReadHeadersAsync(path);
        var table = await reader.ReadDataAsync(path, headers);

        // Quotes around a header name are stripped as well.
        Assert.Equal(["Sku", "Description", "Price"], headers);
        // The header line is not counted as a data row.
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("Hammer, claw", table.Rows[0]["Description"]);
        Assert.Equal("9.99", table.Rows[0]["Price"]);
        Assert.Equal(DBNull.Value, table.Rows[1]["Description"]);
    }

    [Fact]
    public async Task EmptyFileGivesNoColumnsAndNoRows()
    {
        using var files = new TempFiles();
        var path = files.Write("empty.csv");

        var headers = await reader.ReadHeadersAsync(path);
        // An empty file still gives zero rows when a Sku column is requested, not an error.
        var table = await reader.ReadDataAsync(path, ["Sku"]);

        Assert.Empty(headers);
        Assert.Equal(0, table.Rows.Count);
    }
}
