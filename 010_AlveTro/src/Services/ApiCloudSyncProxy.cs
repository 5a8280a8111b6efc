/*
 * Fetches table schemas, pending and active row counts, and row batches for a named table over
 * HTTP GET, and turns the JSON replies into column definitions, counts or a DataTable. Every
 * public call first strips any schema prefix from the table name and builds an absolute URL with
 * BuildUrlAsync. It then goes through GetAsync, which attaches a bearer token when one is
 * available and retries transient failures with doubling delays. GetTableSchemaAsync also records
 * each table's uniqueidentifier columns in a static cache. FetchBatchAsync needs that cache so
 * BuildDataTable can type those columns as Guid, and it loads the schema itself when the table is
 * missing.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using AlveTro.CloudSync.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Desktop-side client for Manager's CloudSync proxy endpoints (/api/v2/CloudSyncProxy/*).
/// Owns its own HttpClient because its response bodies can be very large.
/// </summary>
public class ApiCloudSyncProxy : ICloudSyncProxy
{
    /// <summary>
    /// Case-insensitive property matching lets camelCase JSON fill the PascalCase DTOs below.
    /// AllowReadingFromString accepts numbers sent as JSON strings, such as a count of "42".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Static map from normalized table name to the names of that table's uniqueidentifier columns,
    /// shared by every instance; table and column names compare case-insensitively. Each
    /// GetTableSchemaAsync call replaces the table's entry, and nothing in this class removes
    /// entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<string>> s_guidColumns =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One handler and client serve all instances and requests. Gzip, deflate or Brotli responses
    /// are decompressed transparently, and pooled connections are recycled after ten minutes so a
    /// long-lived process reconnects periodically.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        // Applies per attempt, not per call: GetAsync may make up to MaxAttempts requests plus
        // backoff waits. A timeout surfaces as TaskCanceledException, which GetAsync retries when
        // the caller has not cancelled.
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Total HTTP attempts per GetAsync call, so there are at most three backoff waits, of 1, 2 and
    /// 4 seconds.
    /// </summary>
    private const int MaxAttempts = 4;

    private static string NormalizeTableName(string tableName)
    {
        // Keeps only the text after the last dot: "dbo.Orders" and "a.b.Orders" both give
        // "Orders", and a name without a dot is returned unchanged. The result is both the URL
        // segment and the s_guidColumns key, so every entry point must apply it.
        int lastDot = tableName.LastIndexOf('.');
        return lastDot >= 0 ? tableName[(lastDot + 1)..] : tableName;
    }

    private readonly IApiClientService _apiClient;
    private readonly IApiTokenManager _tokenManager;
    private readonly ILogger<ApiCloudSyncProxy> _logger;

    public ApiCloudSyncProxy(IApiClientService apiClient, IApiTokenManager tokenManager, ILogger<ApiCloudSyncProxy> logger)
    {
        _apiClient = apiClient;
        _tokenManager = tokenManager;
        _logger = logger;
    }

    public async Task<(IReadOnlyList<ColumnDef> Columns, PrimaryKeyDef? PrimaryKey)> GetTableSchemaAsync(
        string tableName, CancellationToken ct = default)
    {
        tableName = NormalizeTableName(tableName);
        var url = await BuildUrlAsync($"api/v2/CloudSyncProxy/schema/{HttpUtility.UrlEncode(tableName)}");
        _logger.LogDebug("CloudSyncProxy: GET schema for {Table}", tableName);

        // A null reply (a non-success status, or a transient status on the last attempt) is an
        // error here, unlike in the count methods, which fall back to a value.
        var response = await GetAsync<ProxySchemaResponse>(url, ct)
                       ?? throw new InvalidOperationException($"Proxy schema request failed for table '{tableName}'.");

        var columns = response.Columns.Select(c => new ColumnDef
        {
            Ordinal = c.Ordinal,
            Name = c.Name,
            TypeName = c.TypeName,
            MaxLength = c.MaxLength,
            Precision = c.Precision,
            Scale = c.Scale,
            IsNullable = c.IsNullable,
            IsIdentity = c.IsIdentity,
            IsComputed = c.IsComputed,
            DefaultDefinition = c.DefaultDefinition
        }).ToList();

        // Refreshes the Guid column set on every schema read. A column counts only when its type
        // name equals "uniqueidentifier", ignoring case.
        s_guidColumns[tableName] = new HashSet<string>(
            columns.Where(c => string.Equals(c.TypeName, "uniqueidentifier", StringComparison.OrdinalIgnoreCase))
                   .Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);

        PrimaryKeyDef? pk = null;
        // A key is reported only when both a name and at least one column came back; otherwise pk
        // stays null. Key columns are sorted by their ordinal, so a reply that lists them out of
        // order still yields key order.
        if (!string.IsNullOrEmpty(response.PkName) && response.PkColumns.Count > 0)
        {
            pk = new PrimaryKeyDef
            {
                Name = response.PkName,
                Columns = response.PkColumns.OrderBy(c => c.Ordinal)
                                   .Select(c => (c.Ordinal, c.Column))
                                   .ToList()
            };
        }

        return (columns, pk);
    }

    public async Task<IReadOnlyDictionary<string, (bool IsIdentity, bool IsComputed)>> GetTableColumnsAsync(
        string tableName, CancellationToken ct = default)
    {
        // Makes a full schema request each time, so it also refreshes the Guid column cache.
        // ToDictionary throws if two column names differ only by case.
        var (columns, _) = await GetTableSchemaAsync(tableName, ct);
        return columns.ToDictionary(c => c.Name, c => (c.IsIdentity, c.IsComputed), StringComparer.OrdinalIgnoreCase);
    }

    public async Task<long> CountPendingAsync(
        string tableName, byte[] lastRowVersion, ProxySyncFilter? filter, CancellationToken ct = default)
    {
        tableName = NormalizeTableName(tableName);
        // Row version bytes go over the wire as uppercase hex without separators; for example,
        // bytes 0x00 and 0x1F become "001F".
        var rvHex = Convert.ToHexString(lastRowVersion);
        var url = await BuildUrlAsync($"api/v2/CloudSyncProxy/count/{HttpUtility.UrlEncode(tableName)}",
                                      filter, ("lastRowVersionHex", rvHex));
        _logger.LogDebug("CloudSyncProxy: COUNT {Table} RV>{RV}", tableName, rvHex);
        var response = await GetAsync<ProxyCountResponse>(url, ct);
        // A failed request reads as zero pending rows rather than throwing.
        return response?.Count ?? 0;
    }

    public async Task<long> CountActiveAsync(
        string tableName, ProxySyncFilter? filter, CancellationToken ct = default)
    {
        tableName = NormalizeTableName(tableName);
        var url = await BuildUrlAsync($"api/v2/CloudSyncProxy/count/{HttpUtility.UrlEncode(tableName)}",
                                      filter, ("lastRowVersionHex", new string('0', 16)), ("activeOnly", "true"));
        _logger.LogDebug("CloudSyncProxy: COUNT ACTIVE {Table}", tableName);
        ProxyCountResponse? response = await GetAsync<ProxyCountResponse>(url, ct);

        // Check whether Manager actually applied the activeOnly flag.
        // If the field is absent or false the Manager predates this feature and would
        // silently return the total count instead of the active count, causing a false
        // drift result (local < proxy_active). Return -1 to signal "unsupported".
        if (response == null || !response.ActiveOnly)
        {
            _logger.LogDebug("CloudSyncProxy: active count unavailable for {Table} — Manager does not support activeOnly; skipping drift check", tableName);
            return -1;
        }

        return response.Count;
    }

    public async Task<DataTable> FetchBatchAsync(
        string tableName, byte[] lastRowVersion, int batchSize, string[] columns,
        ProxySyncFilter? filter, CancellationToken ct = default)
    {
        tableName = NormalizeTableName(tableName);
        var rvHex = Convert.ToHexString(lastRowVersion);
        // Column names are joined as they are, with commas; encoding the query value is left to
        // BuildUrlAsync.
        string columnsCsv = string.Join(",", columns);
        var url = await BuildUrlAsync($"api/v2/CloudSyncProxy/rows/{HttpUtility.UrlEncode(tableName)}",
                                      filter,
                                      ("lastRowVersionHex", rvHex),
                                      ("take", batchSize.ToString()),
                                      ("columns", columnsCsv));
        _logger.LogDebug("CloudSyncProxy: FETCH {Table} take={Take} RV>{RV}", tableName, batchSize, rvHex);

        var response = await GetAsync<ProxyRowBatchResponse>(url, ct)
                       ?? throw new InvalidOperationException($"Proxy row fetch failed for table '{tableName}'.");

        // BuildDataTable needs the Guid column set. When a table is fetched before any schema
        // call, this costs one extra schema request, and only the first time.
        if (!s_guidColumns.TryGetValue(tableName, out var guidColumns))
        {
            // Columns were returned by the proxy but this table's schema hasn't been cached yet.
            await GetTableSchemaAsync(tableName, ct);
            // GetTableSchemaAsync either stored this key or threw. The name is already normalized,
            // so it maps to the same entry and the indexer finds it.
            guidColumns = s_guidColumns[tableName];
        }

        return BuildDataTable(response, guidColumns);
    }

    private async Task<string> BuildUrlAsync(
        string path,
        ProxySyncFilter? filter = null,
        params (string Key, string Value)[] extra)
    {
        // Resolved on every call rather than cached, so each request uses whatever base URL the
        // API client reports at that moment.
        var baseUrl = await _apiClient.GetLorraBexServerUrlAsync(false);
        if (string.IsNullOrEmpty(baseUrl))
            throw new InvalidOperationException("Manager API base URL is unavailable.");

        var queryParams = HttpUtility.ParseQueryString(string.Empty);

        if (filter is not null)
        {
            foreach (var (key, value) in filter.ToQueryParams())
                queryParams[key] = value;
        }

        // Extra pairs are applied after the filter, so when a key appears in both, the extra value
        // wins.
        foreach (var (key, value) in extra)
            queryParams[key] = value;

        // The collection's ToString yields an encoded key=value&... string. With no parameters,
        // the URL carries no question mark.
        var query = queryParams.Count > 0 ? "?" + queryParams : string.Empty;
        // Trimming the trailing slash keeps a base URL that ends in "/" from producing a double
        // slash before the path.
        return $"{baseUrl.TrimEnd('/')}/{path}{query}";
    }

    private async Task<T?> GetAsync<T>(string url, CancellationToken ct)
    {
        // Fetched once per call and reused across retries. If fetching fails, the request goes out
        // without an Authorization header.
        string? token = null;
        try
        {
            token = await _tokenManager.GetTokenAsync();
        }
        catch (Exception)
        {
            // Some Manager deployments allow read proxies without bearer auth.
            // If token acquisition fails, still try an unauthenticated REST read.
        }

        // Runs until a return or an escaping exception ends it. The attempt counter starts at 1,
        // and retries happen only while it is below MaxAttempts.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                using var resp = await Http.SendAsync(request, ct);

                // Statuses 408, 429, 502, 503 and 504 trigger a backoff and another attempt. On
                // the last attempt such a status falls through to the failure branch below and
                // yields null.
                if (IsTransientStatus(resp.StatusCode) && attempt < MaxAttempts)
                {
                    await DelayBackoffAsync(attempt, url, resp.StatusCode.ToString(), ct);
                    continue;
                }

                if (!resp.IsSuccessStatusCode)
                {
                    var body = string.Empty;
                    // The error body is read only for logging. Any failure to read it is ignored
                    // so the warning is still written.
                    try { body = await resp.Content.ReadAsStringAsync(ct); } catch { }

                    _logger.LogWarning(
                        "CloudSyncProxy: HTTP {Status} from {Url} — {Body}",
                        (int)resp.StatusCode, url,
                        string.IsNullOrWhiteSpace(body) ? "(no body)" : body);

                    // Each caller decides what null means: schema and row fetches throw,
                    // CountPendingAsync returns 0 and CountActiveAsync returns -1.
                    return default;
                }

                var json = await resp.Content.ReadAsStringAsync(ct);
                // A malformed body throws JsonException, which IsTransientHttp does not match, so
                // it escapes without a retry.
                return JsonSerializer.Deserialize<T>(json, JsonOpts);
            }
            catch (Exception ex) when (attempt < MaxAttempts && IsTransientHttp(ex, ct))
            {
                // After the wait, the loop moves on to the next attempt. On the last attempt, or
                // for other exception types, the exception propagates to the caller.
                await DelayBackoffAsync(attempt, url, ex.GetType().Name, ct);
            }
        }
    }

    private static bool IsTransientStatus(HttpStatusCode status) => status is
        HttpStatusCode.RequestTimeout or
        (HttpStatusCode)429 or
        HttpStatusCode.BadGateway or
        HttpStatusCode.ServiceUnavailable or
        HttpStatusCode.GatewayTimeout;

    private static bool IsTransientHttp(Exception ex, CancellationToken ct)
    {
        // An HttpClient timeout and a caller cancellation both arrive as cancellation exceptions.
        // Checking the caller's token tells them apart, so only the timeout is retried.
        if (ct.IsCancellationRequested)
            return false;
        return ex is HttpRequestException or IOException or TaskCanceledException or OperationCanceledException;
    }

    private async Task DelayBackoffAsync(int attempt, string url, string reason, CancellationToken ct)
    {
        // The wait doubles per attempt: attempt 1 waits 1 s, attempt 2 waits 2 s and attempt 3
        // waits 4 s. Cancelling ct during the wait throws out of GetAsync.
        var delay = TimeSpan.FromSeconds(1 << (attempt - 1));
        _logger.LogWarning(
            "CloudSyncProxy transient failure ({Reason}) on attempt {Attempt}/{Max} for {Url}; retrying in {Delay}s",
            reason, attempt, MaxAttempts, url, (int)delay.TotalSeconds);
        await Task.Delay(delay, ct);
    }
    private class ProxySchemaResponse
    {
        public string? PkName { get; set; }
        /// <summary>
        /// Initialised to empty lists so a reply that omits these arrays still maps without null
        /// checks.
        /// </summary>
        public List<ProxyColumnDto> Columns { get; set; } = [];
        public List<ProxyPkColumnDto> PkColumns { get; set; } = [];
    }

    private class ProxyColumnDto
    {
        public int Ordinal { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public short MaxLength { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public bool IsNullable { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsComputed { get; set; }
        public string? DefaultDefinition { get; set; }
    }

    private class ProxyPkColumnDto
    {
        public int Ordinal { get; set; }
        public string Column { get; set; } = string.Empty;
    }

    private class ProxyCountResponse
    {
        public long Count { get; set; }
        public bool ActiveOnly { get; set; }
    }

    /// <summary>
    /// Internal so that BuildDataTable can also be called with a batch built in code.
    /// </summary>
    internal class ProxyRowBatchResponse
    {
        public string[] Columns { get; set; } = [];
        public List<object[]> Rows { get; set; } = [];
        public string? MaxRowVersionHex { get; set; }
        public int Count { get; set; }
        public bool HasMore { get; set; }
    }

    internal static DataTable BuildDataTable(
        ProxyRowBatchResponse response, IReadOnlySet<string> guidColumns)
    {
        var dt = new DataTable();
        // With no column names nothing can be mapped, so any rows are dropped and an empty table
        // without columns is returned.
        if (response.Columns.Length == 0)
            return dt;

        for (int i = 0; i < response.Columns.Length; i++)
        {
            // RowVersion (in any case) is typed byte[] and cached Guid columns are typed Guid. All
            // other columns stay object, so their cells keep whatever CLR type the JSON conversion
            // below produces.
            bool isRowVersion = string.Equals(response.Columns[i], "RowVersion", StringComparison.OrdinalIgnoreCase);
            Type colType = isRowVersion
                ? typeof(byte[])
                : guidColumns.Contains(response.Columns[i])
                    ? typeof(Guid)
                    : typeof(object);

            dt.Columns.Add(response.Columns[i], colType);
        }

        foreach (var serializedRow in response.Rows)
        {
            if (serializedRow is null) continue;

            var row = dt.NewRow();
            // Bounded by both lengths: extra cells in a row are ignored, and cells missing from a
            // short row stay DBNull.
            for (int i = 0; i < serializedRow.Length && i < response.Columns.Length; i++)
            {
                if (serializedRow[i] is null)
                {
                    row[i] = DBNull.Value;
                    continue;
                }

                if (string.Equals(response.Columns[i], "RowVersion", StringComparison.OrdinalIgnoreCase))
                {
                    var hex = serializedRow[i] is JsonElement je ? (je.GetString() ?? string.Empty) : (serializedRow[i] as string ?? string.Empty);
                    // Left-pads the hex to 16 digits so short values still give eight bytes: "1F"
                    // becomes "000000000000001F", which is seven zero bytes and then 0x1F. Longer
                    // strings are not cut.
                    row[i] = Convert.FromHexString(hex.PadLeft(16, '0'));
                    continue;
                }

                if (serializedRow[i] is JsonElement je2)
                {
                    if (dt.Columns[i].DataType == typeof(Guid))
                    {
                        // Guid columns expect a JSON string. Guid.Parse throws FormatException on
                        // text that is not a GUID, which aborts the whole batch.
                        row[i] = je2.ValueKind == JsonValueKind.Null
                            ? DBNull.Value
                            : Guid.Parse(je2.GetString()!);
                    }
                    else
                    {
                        // Numbers prefer long, then decimal, then double: 42 becomes long 42, 3.5
                        // becomes decimal 3.5, and only values outside decimal's range become
                        // double. JSON strings become string.
                        row[i] = je2.ValueKind switch
                        {
                            JsonValueKind.Null => DBNull.Value,
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Number => je2.TryGetInt64(out var l) ? (object)l
                                                  : je2.TryGetDecimal(out var d) ? (object)d
                                                  : je2.GetDouble(),
                            _ => (object?)je2.GetString() ?? DBNull.Value
                        };
                    }
                }
                else
                {
                    // Cells that are not JsonElement, such as those in a batch built in code, are
                    // stored unchanged.
                    row[i] = serializedRow[i];
                }
            }
            dt.Rows.Add(row);
        }

        return dt;
    }
}
