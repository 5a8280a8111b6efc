using System.Text.Json.Nodes;
using AlveTro.Propello.Export;
using AlveTro.Propello.PriceChanges;

namespace AlveTro.Propello.Tests;

public class PriceChangeCsvTests
{
    [Fact]
    public void ReadsRequestsAndReportsBadRows()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path,
        [
            "Store Number,Item,\"New Sell Price Update value (Retail)\",Effective Date,Sell Price Update Method (Retail)",
            "01,\"HAM,12\",\"1,234.50\",2026-03-01,Set Price",
            "",
            "02,,4.99,,",
            "03,NAIL,abc,,",
            "04,SAW,9.99,,Markup",
            ",,,,",
        ]);
        try
        {
            // Rows are numbered with the header as row 1 and blank lines skipped, so "02" is row
            // 3. The all-blank last row yields neither a request nor a failure.
            var (requests, failures) = PriceChangeCsv.Read(path);

            var request = Assert.Single(requests);
            // The quoted comma stays in the item. "1,234.50" parses as 1234.50, and "Set Price" is
            // the method accepted.
            Assert.Equal(new PriceChangeRequest("HAM,12", "01", 1234.50m, new DateOnly(2026, 3, 1)), request);
            Assert.Collection(failures,
                f => Assert.Equal("row 3: Item is blank", f.Reason),
                f => Assert.Contains("new retail 'abc'", f.Reason),
                f => Assert.Contains("'Markup' is not supported", f.Reason));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void FileWithoutTheRequiredColumnsIsRefused()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "Sku,Price\nA,1\n");
        try
        {
            // Missing required columns reject the whole file with an exception, instead of
            // reporting row failures.
            Assert.Throws<InvalidDataException>(() => PriceChangeCsv.Read(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

public class PropelloEndpointTests
{
    [Fact]
    public async Task BatchSaveEchoesTheRowAndSetsTheUsersValues()
    {
        var row = JsonNode.Parse("""{"price_change_header_id":7,"apply_date":"old","default_price_value":"3.10","matrix1_new_price":"1"}""")!.AsObject();

        // The row stands for one listing entry. The new price and apply date are the user's
        // values.
        var request = new PriceChangeEndpoints().BuildBatchSaveRequest([(row, 12.5m, "2026-04-01")]);

        Assert.Equal("/api/sales/price_change/?aspect=batch_save", request.RequestUri!.ToString());
        var dto = JsonNode.Parse(await request.Content!.ReadAsStringAsync())![0]!;
        Assert.Equal(7, dto["price_change_header_id"]!.GetValue<int>());
        // apply_date is replaced by the given date, and default_price is taken from
        // default_price_value.
        Assert.Equal("2026-04-01", dto["apply_date"]!.GetValue<string>());
        Assert.Equal("3.10", dto["default_price"]!.GetValue<string>());
        // 12.5m is written with two decimals, as "12.50". Fields not in the row, such as
        // alt1_new_price, stay absent.
        Assert.Equal("12.50", dto["default_new_price"]!.GetValue<string>());
        Assert.Equal("1", dto["matrix1_new_price"]!.GetValue<string>());
        Assert.Null(dto["alt1_new_price"]);
    }

    [Fact]
    public void FindTaskTakesTheUsersLatestTaskWithinTheSlack()
    {
        var body = JsonNode.Parse("""
        {"results":[
          {"id":1,"task_name":"Price Change Operation","user":5,"start_datetime":"2026-04-01T09:59:59","status":3},
          {"id":2,"task_name":"Price Change Operation","user":5,"start_datetime":"2026-04-01T10:00:01","status":10},
          {"id":3,"task_name":"Price Change Operation","user":6,"start_datetime":"2026-04-01T10:00:04","status":0}
        ]}
        """)!;

        // Task 3 is the newest but belongs to user 6. Of user 5's tasks, the later one, 4 seconds
        // before now, is taken.
        var task = new PriceChangeEndpoints().FindTask(body, 5, new DateTimeOffset(2026, 4, 1, 10, 0, 5, TimeSpan.Zero));

        Assert.Equal(2, task!.Id);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void ATaskReportedFailedOrCompleteIsFinished(int status)
    {
        var body = JsonNode.Parse($$"""
        {"results":[{"id":1,"task_name":"Price Change Operation","user":5,"start_datetime":"2026-04-01T10:00:00","status":{{status}}}]}
        """)!;

        var task = new PriceChangeEndpoints().FindTask(body, 5, new DateTimeOffset(2026, 4, 1, 10, 0, 0, TimeSpan.Zero));

        Assert.True(task!.IsFinished);
    }

    [Fact]
    public void ReadsLoginAndExportReplies()
    {
        var endpoints = new PropelloEndpoints();

        // An empty auth token yields no identity.
        Assert.Null(endpoints.ReadLogin(JsonNode.Parse("""{"auth_token":""}""")));
        var identity = endpoints.ReadLogin(JsonNode.Parse("""{"auth_token":"not-a-jwt","branch_id":4,"user":"ann"}"""))!;
        // A token that is not a JWT still logs in, with UserId 0.
        Assert.Equal((4, "ann", 0), (identity.BranchId, identity.Username, identity.UserId));

        // Status 16 reads as Ready and 12 as InProgress. Any other value, such as 99, reads as
        // Unknown.
        Assert.Equal(ExportState.Ready, endpoints.ReadExportReply(JsonNode.Parse("""{"status":16,"data":{"attachment":"a.xlsx"}}""")).State);
        Assert.Equal(ExportState.InProgress, endpoints.ReadExportReply(JsonNode.Parse("""{"status":12}""")).State);
        Assert.Equal(ExportState.Unknown, endpoints.ReadExportReply(JsonNode.Parse("""{"status":99}""")).State);

        var payload = endpoints.BuildExportPayload(3, [], ["11"], 9);
        // With one list empty, two filters come out. The last argument becomes request_id.
        Assert.Equal(2, payload["filters"]!.AsArray().Count);
        Assert.Equal(9, payload["request_id"]!.GetValue<int>());
    }
}
