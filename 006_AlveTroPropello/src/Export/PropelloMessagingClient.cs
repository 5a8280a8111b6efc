/*
 * Runs one request and reply exchange over a WebSocket. CallAsync opens a socket that carries the
 * session cookies, sends a channel_control frame and then the caller's payload, and reads frames
 * until an api_call reply whose request_id matches the request. Along the way it acks each inbound
 * frame that has a positive message_number and answers pings. DecodePayload unwraps the reply and
 * inflates it when it is compressed. A linked token bounds the wait for the reply, and its
 * cancellation becomes PropelloReportTimeoutException only when the caller's own token has not
 * fired.
 */
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace AlveTro.Propello.Export;

// The export flow is a request/response conversation over the company's
// messaging socket (`messages/ws`), NOT a REST call:
//
//   1. open the socket, authenticated by the session cookies
//   2. `{"stream":"channel_control","raw_payload":"downlink 10.00"}`
//   3. `{"stream":"api_call","raw_payload":{...}}`
//   4. read frames until one carries `"stream":"api_call"` — that frame is
//      the report, its `raw_payload` base64+zlib when `raw_payload_compressed`
//      is set.
//
// Every frame the server sends must be acknowledged
// (`{"type":"erc_message","ack":<message_number>}`) or the server stops
// delivering; `Ping!` on channel_control must be answered in kind.
//
// The socket is opened fresh per export.
internal sealed class PropelloMessagingClient : IPropelloMessaging
{
    /// <summary>
    /// Used both to build the socket URI and, cut down to scheme, host and port, as the Origin
    /// header.
    /// </summary>
    private readonly Uri _baseUrl;
    private readonly PropelloEndpoints _endpoints;
    private readonly ILogger _log;

    public PropelloMessagingClient(Uri baseUrl, PropelloEndpoints endpoints, ILogger log)
    {
        _baseUrl = baseUrl;
        _endpoints = endpoints;
        _log = log;
    }

    public async Task<JsonNode?> CallAsync(
        PropelloIdentity identity,
        JsonObject payload,
        TimeSpan replyTimeout,
        CancellationToken ct)
    {
        // The reply is matched on request_id, so a payload without that key fails here, before any
        // socket is opened.
        if (payload["request_id"] is not { } idNode)
        {
            throw new ArgumentException("payload needs request_id", nameof(payload));
        }

        var requestId = idNode.GetValue<int>();
        var uri = _endpoints.BuildMessagingUri(_baseUrl);
        using var socket = new ClientWebSocket();
        // The connection is authenticated by this Cookie header, which is built from the logged-in
        // identity.
        socket.Options.SetRequestHeader("Cookie", _endpoints.BuildWebSocketCookie(identity));
        socket.Options.SetRequestHeader("Origin", _baseUrl.GetLeftPart(UriPartial.Authority));
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);

        _log.LogDebug("Opening messaging socket {Uri}", uri);
        try
        {
            // Only WebSocketException is translated; cancellation through ct reaches the caller
            // unchanged.
            await socket.ConnectAsync(uri, ct);
        }
        catch (WebSocketException ex)
        {
            throw new PropelloEndpointChangedException(
                $"Messaging socket refused: {ex.Message}");
        }

        // Outbound frames are numbered 1 and 2 here; the pong always goes out as 0.
        var counter = 0;
        // Both sends use ct rather than the deadline, so the reply timeout starts counting only
        // after the request is on the wire.
        await SendAsync(socket, Envelope("channel_control", ++counter,
            JsonValue.Create("downlink 10.00")), ct);
        await SendAsync(socket, Envelope("api_call", ++counter, payload), ct);

        // Only the receive uses this token; acks and pongs are sent with ct. With replyTimeout at
        // 120 s and a silent server, the receive throws after 120 s, the filter sees that the
        // deadline fired while ct did not, and the caller gets the timeout exception.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(replyTimeout);
        try
        {
            while (true)
            {
                var text = await ReceiveTextAsync(socket, deadline.Token);
                // ReceiveTextAsync returns null only when it sees a close frame.
                if (text is null)
                {
                    throw new PropelloEndpointChangedException(
                        "Messaging socket closed before the export was acknowledged.");
                }

                // Anything that doesn't parse to a JSON object is skipped without an ack, since
                // its message_number is never read.
                if (PropelloEndpoints.ParseJson(text) is not JsonObject envelope)
                {
                    continue;
                }

                var serverMessage = envelope["message_number"]?.GetValue<int>();
                var stream = envelope["stream"]?.GetValue<string>();

                if (stream is "channel_control"
                    && envelope["raw_payload"]?.GetValue<string>() == "Ping!")
                {
                    // The ping is acked first, then the pong goes out with message_number 0.
                    if (serverMessage is > 0)
                    {
                        await SendAsync(socket, Ack(serverMessage.Value), ct);
                    }

                    await SendAsync(socket, Envelope("channel_control", 0,
                        JsonValue.Create("Ping!")), ct);
                    continue;
                }

                // Every other numbered frame is acked before it is filtered, so pushes on other
                // streams and api_call replies for other requests are acknowledged too.
                if (serverMessage is > 0)
                {
                    await SendAsync(socket, Ack(serverMessage.Value), ct);
                }

                if (stream != "api_call")
                {
                    continue;
                }

                var payloadNode = DecodePayload(envelope);
                // A null decoded payload also fails this comparison, so an empty api_call frame is
                // treated as a push.
                if (payloadNode?["request_id"]?.GetValue<int>() != requestId)
                {
                    // An unsolicited push; keep waiting for the reply.
                    continue;
                }

                // A hung socket must not outlive the export it answered.
                await CloseQuietlyAsync(socket);
                // The socket is disposed by its using declaration once this returns.
                return payloadNode;
            }
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // For example, a replyTimeout of 90 s yields the text "within 90s".
            throw new PropelloReportTimeoutException(
                $"No reply to the export request within {replyTimeout.TotalSeconds:0}s.");
        }
    }

    // The api_call reply's `raw_payload` is either inline JSON (object /
    // array) or a string that is either the JSON's literal characters or,
    // when `raw_payload_compressed` is set, the JSON base64-encoded and
    // zlib-deflated.
    internal static JsonNode? DecodePayload(JsonObject envelope)
    {
        var node = envelope["raw_payload"];
        if (node is null)
        {
            return null;
        }

        // Inline JSON is returned as it stands, without being re-parsed.
        if (node is JsonObject or JsonArray)
        {
            return node;
        }

        // Any other value must be a JSON string; a number or boolean here makes GetValue throw.
        var text = node.GetValue<string>();
        // A missing flag counts as uncompressed.
        var compressed = envelope["raw_payload_compressed"]?.GetValue<bool>() ?? false;
        if (compressed)
        {
            using var raw = new MemoryStream(Convert.FromBase64String(text));
            // ZLibStream expects a zlib header and checksum around the deflate data.
            using var inflater = new ZLibStream(raw, CompressionMode.Decompress);
            using var reader = new StreamReader(inflater, Encoding.UTF8);
            text = reader.ReadToEnd();
        }

        return PropelloEndpoints.ParseJson(text);
    }

    /// <summary>
    /// Outbound frames always declare an uncompressed payload that is not raw JSON.
    /// </summary>
    private static JsonObject Envelope(string stream, int messageNumber, JsonNode payload) =>
        new()
        {
            ["stream"] = stream,
            ["type"] = "erc_message",
            ["message_number"] = messageNumber,
            ["ack"] = null,
            ["previously_acked"] = null,
            ["raw_payload_compressed"] = false,
            ["raw_payload_json"] = false,
            ["raw_payload"] = payload,
        };

    /// <summary>
    /// An ack has no stream key and a null message_number, and carries the server's number in ack.
    /// </summary>
    private static JsonObject Ack(int serverMessageNumber) =>
        new()
        {
            ["type"] = "erc_message",
            ["message_number"] = null,
            ["ack"] = serverMessageNumber,
            ["previously_acked"] = null,
            ["raw_payload"] = null,
            ["raw_payload_compressed"] = false,
            ["raw_payload_json"] = false,
        };

    private static Task SendAsync(ClientWebSocket socket, JsonObject message,
        CancellationToken ct)
    {
        var text = message.ToJsonString();
        // Each message goes out as a single frame with endOfMessage set.
        return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
            WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    private static async Task<string?> ReceiveTextAsync(ClientWebSocket socket,
        CancellationToken ct)
    {
        // The buffer is reused for each fragment, and fragments are joined in the MemoryStream, so
        // a 150 KiB message takes at least three reads.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            // A close frame yields null even if fragments of a message have already been buffered.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                // GetBuffer avoids a copy; the length bound matters because the underlying array
                // can be longer than the data written.
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }

    private static async Task CloseQuietlyAsync(ClientWebSocket socket)
    {
        try
        {
            // Caps the close handshake at 3 s so a server that never answers the close cannot
            // stall the return.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException
            or JsonException)
        {
            // Closing politely is a nicety; the export already has its answer.
        }
    }
}
