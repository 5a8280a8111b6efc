using System.Net;
using System.Text.Json.Nodes;
using AlveTro.Propello.Export;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.Propello.Tests;

public class PropelloExportDownloadTests
{
    [Fact]
    public async Task ASiteRelativeDownloadLinkIsFetchedFromTheServer()
    {
        var server = new FakeServer();
        var http = new HttpClient(server) { BaseAddress = new Uri("http://propello.test/") };
        // The last delegate returns an already completed task, so any wait the service makes costs
        // no time.
        var service = new PropelloExportService(http, new PropelloEndpoints(), NullLogger.Instance, null,
            _ => new ReadyReply(), TimeProvider.System, (_, _) => Task.CompletedTask);
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        try
        {
            var result = await service.DownloadProductExportAsync(
                new PropelloOptions(http.BaseAddress, "ann", "pw", folder, TimeSpan.FromMinutes(1)), null, CancellationToken.None);

            // The site-relative attachment "/media/x.csv" is resolved against the base address.
            Assert.Equal("http://propello.test/media/x.csv", server.Downloaded?.ToString());
            Assert.Equal("a,b", File.ReadAllText(result.FilePath));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    private sealed class ReadyReply : IPropelloMessaging
    {
        public Task<JsonNode?> CallAsync(PropelloIdentity identity, JsonObject payload, TimeSpan replyTimeout, CancellationToken ct) =>
            Task.FromResult(JsonNode.Parse("""{"status":16,"data":{"attachment":"/media/x.csv"}}"""));
    }

    private sealed class FakeServer : HttpMessageHandler
    {
        public Uri? Downloaded { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            var body = path switch
            {
                "/auth/login" => """{"auth_token":"t","branch_id":4,"user":"ann"}""",
                "/api/organization/grid_profile/" when request.RequestUri.Query.Contains("aspect=profiles") => """{"columns":[{"field":"sku"}]}""",
                "/api/organization/grid_profile/" => """{"results":[{"display_label":"AlveTro (Auto)","id":"9"}]}""",
                "/api/organization/grid_profile/9/" => """{"columns":[{"field":"sku"}]}""",
                "/api/organization/alert_notification/listing/" => """{"results":[]}""",
                "/media/x.csv" => "a,b",
                _ => null,
            };
            if (path == "/media/x.csv") Downloaded = request.RequestUri;
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }
}
