using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace AlveTro.Propello.Export;

/// <summary>
/// Every Paradigm 3 / Propello web-API path, request body and JSON reading the extension
/// touches — isolated so it can be pinned to real traffic in tests.
///
/// Nothing here performs I/O: it builds requests and reads replies, which is what makes the
/// wire format auditable.
/// </summary>
internal class PropelloEndpoints
{
    // ── saved view ──────────────────────────────────────────────────────────

    /// <summary>grid_name the user picker filters on.</summary>
    public virtual string GridName => "product.product_v2_overview";

    /// <summary>
    /// The view's name in the picker — display_label is how a saved view is addressed.
    /// </summary>
    public virtual string ViewName => "AlveTro (Auto)";

    // ── login ───────────────────────────────────────────────────────────────

    /// <summary>The parameterless login path.</summary>
    public virtual string LoginPath => "/auth/login";

    public virtual HttpRequestMessage BuildLogin(string username, string password) =>
        new(HttpMethod.Post, LoginPath)
        {
            Content = JsonContent.Create(new { return_user_branch = false, username, password }),
        };

    /// <summary>The identity out of a login reply, or null when no token came back.</summary>
    public virtual PropelloIdentity? ReadLogin(JsonNode? body)
    {
        // Throws if auth_token is present but not a string; a missing token or empty string gives
        // null.
        var jwt = body?["auth_token"]?.GetValue<string>();

        // Null here means the login was refused or the reply shape changed; no identity is built.
        if (string.IsNullOrEmpty(jwt))
            return null;

        // The branch comes from the reply; tenant and user id come from the JWT.
        var branchId = body?["branch_id"]?.GetValue<int>() ?? 1;

        // A token that is not a decodable JWT still logs in, with tenant and username falling back
        // to "-" and user id to 0.
        var payload = DecodeJwtPayload(jwt);
        var tenant = payload?["client_id"]?.ToString() ?? "-";
        // The username in the reply wins over the one in the JWT payload.
        var username = body?["user"]?.GetValue<string>()
            ?? payload?["username"]?.ToString()
            ?? "-";
        var userId = payload?["user_id"]?.GetValue<int>() ?? 0;

        return new PropelloIdentity(jwt, tenant, username, branchId, userId);
    }

    /// <summary>
    /// The headers a login POST needs:
    /// <c>x-tenant: -␍x-requestuser: -␍x-client-id: &lt;client_id&gt;␍x-request-id: &lt;uuid&gt;</c>.
    /// Origin/Referer are added too: the browser always does.
    /// </summary>
    public virtual void ApplyAnonymousHeaders(HttpRequestMessage request, string clientId, Uri baseUrl)
    {
        // The origin keeps scheme, host and any non-default port but drops the path, so Referer is
        // the site root.
        var origin = baseUrl.GetLeftPart(UriPartial.Authority);

        // Before login there is no tenant or user, so "-" stands in for both.
        request.Headers.TryAddWithoutValidation("x-tenant", "-");
        request.Headers.TryAddWithoutValidation("x-requestuser", "-");
        request.Headers.TryAddWithoutValidation("x-client-id", clientId);
        // Each request gets a fresh id, so retries of the same message object carry the same id
        // but new requests never do.
        request.Headers.TryAddWithoutValidation("x-request-id", Guid.NewGuid().ToString());
        request.Headers.TryAddWithoutValidation("Origin", origin);
        request.Headers.TryAddWithoutValidation("Referer", $"{origin}/");
    }

    /// <summary>
    /// The headers every request except login carries.
    /// </summary>
    public virtual void ApplyAuthHeaders(
        HttpRequestMessage request,
        PropelloIdentity identity,
        string clientId,
        string app)
    {
        // The scheme word is Token, not Bearer.
        request.Headers.TryAddWithoutValidation("Authorization", $"Token {identity.Token}");
        request.Headers.TryAddWithoutValidation("x-tenant", identity.Tenant);
        request.Headers.TryAddWithoutValidation("x-requestuser", identity.Username);
        request.Headers.TryAddWithoutValidation("x-client-id", clientId);
        request.Headers.TryAddWithoutValidation("x-request-id", Guid.NewGuid().ToString());
        request.Headers.TryAddWithoutValidation("x-propello-app", app);
    }

    /// <summary>
    /// The cookie the messaging websocket handshake carries: the auth token and acks enabled.
    /// </summary>
    public virtual string BuildWebSocketCookie(PropelloIdentity identity) =>
        $"auth_token={identity.Token}; enable_acks=true";

    /// <summary>
    /// Finding the view means enumerating the grid's profiles and matching
    /// <c>display_label</c>.
    /// </summary>
    public virtual HttpRequestMessage BuildViewListRequest() =>
        new(HttpMethod.Get,
            $"/api/organization/grid_profile/?expanded=true&grid_name={GridName}&limit=99999&page=1");

    public virtual string? FindViewId(JsonNode? body)
    {
        // A missing or non-array results reads as empty, giving null rather than throwing.
        var results = body?["results"] as JsonArray ?? [];

        // Matching is on display_label, ignoring case, and the first match wins when several views
        // share the name.
        return results
            .OfType<JsonObject>()
            .FirstOrDefault(v => string.Equals(
                v["display_label"]?.GetValue<string>(),
                ViewName,
                StringComparison.OrdinalIgnoreCase))?["id"]?.ToString();
    }

    /// <summary>
    /// Every column the Products grid offers, in the server's order.
    /// </summary>
    public virtual HttpRequestMessage BuildColumnCatalogRequest() =>
        new(HttpMethod.Get,
            $"/api/organization/grid_profile/?app_name=product&aspect=profiles&name={GridName}");

    /// <summary>
    /// Reading the view by its id.
    /// </summary>
    public virtual HttpRequestMessage BuildViewRequest(string viewId) =>
        new(HttpMethod.Get, $"/api/organization/grid_profile/{viewId}/?open=true");

    /// <summary>
    /// Building the view from a column catalog.
    /// Every column from the catalog, in the Products grid's own order, none hidden.
    /// </summary>
    public virtual HttpRequestMessage BuildCreateViewRequest(JsonNode catalog, int branchId) =>
        new(HttpMethod.Post, "/api/organization/grid_profile/")
        {
            Content = new StringContent(
                BuildViewBody(catalog, branchId).ToJsonString(),
                Encoding.UTF8,
                "application/json"),
        };

    /// <summary>Refreshing an existing view is a PATCH of the same body.</summary>
    public virtual HttpRequestMessage BuildUpdateViewRequest(string viewId, JsonNode catalog, int branchId)
    {
        var body = BuildViewBody(catalog, branchId);
        // The PATCH body repeats the view id in the body as well as the path.
        body["id"] = viewId;

        return new HttpRequestMessage(HttpMethod.Patch, $"/api/organization/grid_profile/{viewId}/")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
    }

    /// <summary>
    /// Columns without a field, or with an empty one, are left out, so the list can be shorter than
    /// the catalog.
    /// </summary>
    public virtual IReadOnlyList<string> ReadCatalogFields(JsonNode? catalog) =>
        (catalog?["columns"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(c => c["field"]?.GetValue<string>() ?? "")
            .Where(f => f.Length > 0)
            .ToList();

    /// <summary>A built or existing view's column list, in the view's own order.</summary>
    public virtual IReadOnlyList<string> ReadViewFields(JsonNode? view) =>
        (view?["columns"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(c => c["field"]?.GetValue<string>() ?? "")
            .Where(f => f.Length > 0)
            .ToList();

    /// <summary>
    /// Every column of the Products grid, in its own order, none hidden, positions repacked
    /// to 0..n-1. <c>calculated_data</c> and <c>custom_format</c> are dropped when a column
    /// has no calculated data.
    /// </summary>
    private JsonObject BuildViewBody(JsonNode? catalog, int branchId)
    {
        var columns = new JsonArray();
        var position = 0;

        // Columns are deep-cloned so the catalog passed in is left untouched when flags are
        // rewritten.
        foreach (var column in (catalog?["columns"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var c = (JsonObject)column.DeepClone();
            c["hidden"] = false;
            // Positions are renumbered from 0 in catalog order whatever the catalog stored.
            c["column_position"] = position++;
            // alert_config is always removed, so no alert settings travel into the saved view.
            c.Remove("alert_config");
            // calculated_data and custom_format are dropped together only when calculated_data is
            // absent or null; columns that have it keep both.
            if (c["calculated_data"] is null)
            {
                c.Remove("calculated_data");
                c.Remove("custom_format");
            }
            columns.Add(c);
        }

        // An empty catalog throws rather than saving a view with no columns.
        if (columns.Count == 0)
            throw new PropelloEndpointChangedException("The Products grid column catalog came back empty.");

        return new JsonObject
        {
            ["display_label"] = ViewName,
            // A view of its own is a profile in the PRODUCT grid, named after it.
            ["grid_name"] = GridName,
            ["is_shared"] = true,
            ["shared_with_branches"] = new JsonArray(branchId),

            // Every include_* is off except the column display.
            ["auto_load_results"] = false,
            ["include_column_filters"] = false,
            ["include_filters"] = false,
            ["include_alerts"] = false,
            ["include_sorting"] = false,
            ["include_column_display"] = true,
            ["include_totals"] = false,
            ["include_calculated_columns"] = false,
            ["save_date_values"] = false,
            ["set_as_default"] = false,

            ["grid_profile_data"] = new JsonObject
            {
                ["columns"] = columns,
                ["filters"] = new JsonObject
                {
                    ["filter"] = new JsonObject(),
                    ["grid_state"] = new JsonObject
                    {
                        ["filter"] = new JsonArray(),
                        ["sort"] = new JsonArray(),
                        ["totals"] = false,
                        ["averages"] = false,
                        ["alerts_config"] = new JsonObject(),
                    },
                    ["filter_state"] = new JsonObject(),
                },
            },
        };
    }

    // ── export job ──────────────────────────────────────────────────────────

    /// <summary>The id of a view the server has just created.</summary>
    public virtual string? ReadCreatedViewId(JsonNode? body) => body?["id"]?.ToString();

    /// <summary>
    /// The columns an export sends — every visible column, by stored
    /// <c>column_position</c>, repacked to 0..n-1 with <c>hidden</c> false. Per-view
    /// <c>title</c>/<c>width</c>/<c>min_width</c> are carried over.
    /// </summary>
    public virtual JsonArray ReadExportColumns(JsonNode? view)
    {
        // Hidden columns are dropped before ordering, so positions are repacked over the visible
        // ones only; stored positions 3, 7, 9 become 0, 1, 2. A column with no stored position
        // sorts as 0, and OrderBy is stable, so ties keep the view's order.
        var columns = (view?["columns"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Where(c => c["hidden"]?.GetValue<bool>() != true)
            .OrderBy(c => c["column_position"]?.GetValue<int>() ?? 0)
            .Select((c, i) => new JsonObject
            {
                ["column_position"] = i,
                ["field"] = c["field"]?.DeepClone(),
                ["hidden"] = false,
                ["min_width"] = c["min_width"]?.DeepClone(),
                ["title"] = c["title"]?.DeepClone(),
                ["width"] = c["width"]?.DeepClone(),
                // is_title_change and locked default to false.
                ["is_title_change"] = c["is_title_change"]?.DeepClone() ?? false,
                ["locked"] = c["locked"]?.DeepClone() ?? false,
            })
            .ToArray();

        // An empty column list throws instead of sending an export with no columns.
        return columns.Length > 0
            ? [.. columns]
            : throw new PropelloEndpointChangedException($"The '{ViewName}' view has no visible columns.");
    }

    /// <summary>The websocket a file attachment comes back on.</summary>
    public virtual Uri BuildMessagingUri(Uri baseUrl)
    {
        const string Charset = "0123456789abcdefghijklmnopqrstuvwxyz";
        // Capacity is 17: the underscore plus 16 characters.
        var channel = new StringBuilder("_", 1 + 16);

        // Each random byte is folded onto the 36-character charset by modulo, giving a
        // 16-character channel name after the leading underscore.
        foreach (var b in System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            channel.Append(Charset[b % Charset.Length]);

        // The websocket scheme follows the page's: http → ws, otherwise wss.
        return new UriBuilder(baseUrl)
        {
            Scheme = baseUrl.Scheme == "http" ? "ws" : "wss",
            Path = $"/messaging/{channel}/",
        }.Uri;
    }

    /// <summary>
    /// The async inventory export, sent as one frame on the messaging websocket.
    /// Filtered on the branch, and on the given product ids when there are any.
    /// </summary>
    public virtual JsonObject BuildExportPayload(int branchId, JsonArray columns, IReadOnlyList<string>? productIds, int requestId)
    {
        var filters = new JsonArray
        {
            new JsonObject { ["name"] = "branch", ["operator"] = "in", ["value"] = branchId.ToString() },
        };

        // A null or empty id list sends the branch filter alone, which exports every product in
        // the branch.
        if (productIds is { Count: > 0 })
        {
            filters.Add(new JsonObject
            {
                ["name"] = "id",
                ["operator"] = "in",
                ["value"] = new JsonArray(productIds.Select(id => (JsonNode?)id).ToArray()),
            });
        }

        return new JsonObject
        {
            ["resource"] = "inventory/InventoryViewerResource",
            ["filters"] = filters,
            ["options"] = new JsonObject
            {
                ["format"] = "xlsx",
                ["include_totals"] = false,
                ["include_averages"] = false,
                ["include_calculated_columns"] = false,
                ["columns"] = (JsonNode?)columns.DeepClone(),
            },
            ["operation"] = "export",
            ["ordering"] = new JsonArray("sku"),
            ["request_id"] = requestId,
        };
    }

    /// <summary>
    /// The export's immediate verdict. A reply with an unrecognised status downloads nothing
    /// and says so.
    /// </summary>
    public virtual ExportOutcome ReadExportReply(JsonNode? reply)
    {
        // A missing status reads as -1, which no case below matches, so it falls through to
        // Unknown.
        var status = reply?["status"]?.GetValue<int>() ?? -1;
        var data = reply?["data"];
        var messages = reply?["messages"]?.ToJsonString();

        // Status order matters only where ranges overlap: 16 is Ready even though it sits next to
        // the 11 to 15 InProgress range.
        return status switch
        {
            // data.attachment is the only place the file name lives.
            0 or 1 or 16 => new ExportOutcome(ExportState.Ready, data?["attachment"]?.GetValue<string>(), messages),
            >= 11 and <= 15 => new ExportOutcome(ExportState.InProgress, null, messages ?? data?.ToJsonString()),
            2 or 6 or 7 => new ExportOutcome(ExportState.Queued, null, data?["message"]?.GetValue<string>()),
            _ => new ExportOutcome(ExportState.Unknown, null, reply?.ToJsonString()),
        };
    }

    /// <summary>① — the product identifier dictionary, one page at a time.</summary>
    public virtual string ProductIdsPath(int page) =>
        $"/api/inventory/product/?aspect=item_drop_down_sku_search&limit=1000&page={page}";

    /// <returns>
    /// The ids on the page, and whether the server said there is another one (a non-null
    /// <c>next</c> URL).
    /// </returns>
    public virtual (IReadOnlyList<string> Ids, bool More) ReadProductIds(JsonNode? body)
    {
        var results = body?["results"] as JsonArray ?? [];

        // Ids are taken as their raw text, so numeric and string ids both come back as strings;
        // entries without an id are skipped.
        var ids = results
            .OfType<JsonObject>()
            .Select(r => r["id"]?.ToString())
            .Where(id => id is not null)
            .Select(id => id!)
            .ToList();

        // More is true only when next holds a value; a JSON null or absent next reads as the last
        // page.
        return (ids, body?["next"] is JsonValue);
    }

    // ── specific report / alert ─────────────────────────────────────────────

    public virtual string AlertsPath => "/api/organization/alert_notification/listing/";

    public virtual HttpRequestMessage BuildAlertsRequest() =>
        new(HttpMethod.Post, AlertsPath)
        {
            // A plain listing, no alert_type filter.
            Content = JsonContent.Create(new { is_one_click_report = "False", limit = 5, page_size = 250, page = 1 }),
        };

    /// <summary>
    /// The subject the server gives the alert of an export it has staged.
    /// </summary>
    public virtual string ExportAlertSubject => "Inventory Viewer Export Finished";

    /// <summary>The alert ids on the page — the baseline a poll diffs against.</summary>
    public virtual IReadOnlySet<long> ReadAlertIds(JsonNode? body) =>
        Alerts(body).Select(a => a["id"]?.GetValue<long>() ?? 0).ToHashSet();

    /// <summary>
    /// The report this export staged: the first alert not in the baseline that carries the
    /// export subject and an attachment.
    /// </summary>
    public virtual ReadyReport? FindReadyReport(JsonNode? body, IReadOnlySet<long> baseline)
    {
        foreach (var a in Alerts(body))
        {
            var id = a["id"]?.GetValue<long>() ?? 0;
            if (baseline.Contains(id))
                continue;

            if (!string.Equals(a["subject"]?.GetValue<string>(),
                               ExportAlertSubject,
                               StringComparison.OrdinalIgnoreCase))
                continue;

            // An alert must both flag has_attachment and carry a non-empty attachment name; either
            // one missing moves on to the next alert.
            if (a["has_attachment"]?.GetValue<bool>() != true)
                continue;

            var attachment = a["attachment"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(attachment))
                return new ReadyReport(attachment, id);
        }

        // Null means the export has not landed on this page yet, and the caller is expected to
        // poll again.
        return null;
    }

    public virtual HttpRequestMessage BuildDeleteAlertRequest(long alertId) =>
        new(HttpMethod.Post, "/api/organization/alert_notification/batch_delete/")
        {
            Content = JsonContent.Create(new { alert_ids = new[] { alertId }, page_name = "Alert Overview" }),
        };

    // ── helpers ─────────────────────────────────────────────────────────────

    private static IEnumerable<JsonObject> Alerts(JsonNode? body) =>
        (body?["results"] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>The payload segment of a JWT, or null when it is not one.</summary>
    private static JsonNode? DecodeJwtPayload(string jwt)
    {
        var segments = jwt.Split('.');
        if (segments.Length < 2)
            return null;

        // base64url with the padding dropped.
        var base64 = segments[1].Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding base64url drops so the length is a multiple of 4; a 22-char
        // segment gains 2, a 23-char one gains 1, and a 24-char one gains none because the outer %
        // 4 turns 4 into 0.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');

        try
        {
            // A payload that is not valid base64 or not valid JSON yields null rather than failing
            // the login.
            return JsonNode.Parse(Convert.FromBase64String(base64));
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    internal static JsonNode? ParseJson(string text)
    {
        try
        {
            // Blank text gives null without attempting a parse; malformed JSON also gives null
            // instead of throwing.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
