using System.Text.Json.Nodes;

namespace AlveTro.Propello.Export;

/// <summary>
/// Overall state of one export as the runner sees it.
/// </summary>
internal enum ExportState
{
    Ready,
    Queued,
    Failed,
    Unknown,
    InProgress,
}

// The one call the runner makes over the company's messaging socket. Cut as an
// interface so the request/response choreography — ping answering, acking,
// the zlib-inflate of the reply envelope, the reply timeout — can be
// exercised by a stub without a socket.
//
// Envelope: `{"stream":"api_call","type":"erc_message","message_number":N,
// "ack":null,..., "raw_payload_compressed":false,"raw_payload_json":false,
// "raw_payload":<request>}`, where every frame the server sends is itself
// acknowledged by echoing its `message_number` back, and a `Ping!` on
// channel_control is answered in kind. `CallAsync` returns the reply's
// payload decoded from that envelope, or null when the wrapper carries
// nothing. It throws `PropelloReportTimeoutException` when `replyTimeout`
// elapses with no reply, and a `PropelloEndpointChangedException` when the
// socket itself refuses or closes.
internal interface IPropelloMessaging
{
    /// <summary>
    /// Replies that do not match the request's request_id are skipped, and the wait continues until
    /// the timeout.
    /// </summary>
    Task<JsonNode?> CallAsync(
        PropelloIdentity identity,
        JsonObject payload,
        TimeSpan replyTimeout,
        CancellationToken ct);
}
