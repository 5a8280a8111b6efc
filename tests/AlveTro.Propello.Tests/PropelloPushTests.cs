using System.Net;
using System.Text.Json.Nodes;
using AlveTro.Propello.Export;
using AlveTro.Propello.PriceChanges;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.Propello.Tests;

public class PropelloPushTests
{
    [Fact]
    public async Task AnUpdateWaitingInPriceReviewIsSavedWhenTheStoresOnlyAddChunkFails()
    {
        var server = new FakeServer();
        var http = new HttpClient(server) { BaseAddress = new Uri("http://propello.test/") };
        var service = new PropelloPriceChangeService(http, new PropelloEndpoints(), new PriceChangeEndpoints(),
            NullLogger.Instance, TimeProvider.System, (_, _) => Task.CompletedTask);
        // Local date, because the saved apply date is compared in yyyy-MM-dd against it.
        var today = DateOnly.FromDateTime(DateTime.Now);

        var result = await service.PushAsync(new PropelloPushOptions(http.BaseAddress, "ann", "pw",
        [
            new PriceChangeRequest("NEW", "01", 5.00m, null),
            new PriceChangeRequest("OLD", "01", 7.50m, null),
        ]), null, CancellationToken.None);

        // Only OLD, already waiting in Price Review, is saved. NEW's add task fails, so it is
        // reported as not uploaded.
        Assert.Equal(1, server.Saves);
        Assert.Equal(1, result.Updated);
        var failure = Assert.Single(result.NotUploaded);
        Assert.Equal("NEW", failure.Sku);
        // Neither request has an effective date, and the saved apply date is today.
        Assert.Equal(today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), server.SavedDate);
    }

    // One store (01 = branch 4). OLD is already waiting in Price Review; NEW is not, and the
    // bulk add task for it fails. The save task completes and the listing then shows what was
    // saved.
    private sealed class FakeServer : HttpMessageHandler
    {
        private string? _savedPrice;
        public string? SavedDate { get; private set; }
        public int Saves { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            var query = request.RequestUri.Query;
            string? body;
            if (path == "/auth/login")
                body = """{"auth_token":"t","branch_id":4,"user":"ann"}""";
            else if (path == "/api/organization/branch/")
                body = """{"results":[{"id":4,"branch_number":"01","name":"Main"}]}""";
            else if (path == "/api/sales/price_change/" && query.Contains("aspect=multi_add"))
                body = query.Contains("search=NEW")
                    ? """{"results":[{"sku":"NEW","item":1,"product_variant":10,"default_price":"4.00"}]}"""
                    : """{"results":[{"sku":"OLD","item":2,"product_variant":20,"default_price":"7.00"}]}""";
            else if (path == "/api/sales/price_change/listing/")
                body = new JsonObject
                {
                    ["results"] = new JsonArray(new JsonObject
                    {
                        ["product_variant"] = 20,
                        ["price_change_header_id"] = 7,
                        ["default_price_value"] = "7.00",
                        ["default_new_price"] = _savedPrice ?? "7.25",
                        ["apply_date"] = SavedDate ?? "2020-01-01",
                    }),
                }.ToJsonString();
            else if (path == "/api/sales/price_change/multi_cart_add/")
                body = "\"Adding 1 items\"";
            else if (path == "/api/sales/price_change/" && query.Contains("aspect=batch_save"))
            {
                // Reads the first row of the batch-save body, which the listing then echoes.
                var row = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))![0]!;
                _savedPrice = row["default_new_price"]!.GetValue<string>();
                SavedDate = row["apply_date"]!.GetValue<string>();
                Saves++;
                body = "{}";
            }
            else if (path == "/api/organization/task_log/listing/")
                // The add task fails; once a save was sent, its task completes.
                body = new JsonObject
                {
                    ["results"] = new JsonArray(new JsonObject
                    {
                        ["id"] = Saves + 1,
                        ["task_name"] = PriceChangeEndpoints.TaskName,
                        ["user"] = 0,
                        ["start_datetime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["status"] = Saves > 0 ? (int)TaskState.Complete : (int)TaskState.Failed,
                    }),
                }.ToJsonString();
            else
                body = null;

            return body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
        }
    }
}
