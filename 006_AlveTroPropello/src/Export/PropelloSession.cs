/*
 * Wraps the HttpClient for the session API. LoginAsync must run first: it sets Identity and keeps
 * the credentials. SendAsync then adds auth headers to each request and recovers from a 401 with
 * one re-login and one retry. Until a login succeeds, requests go out without auth headers.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace AlveTro.Propello.Export;

// Owns every request to the Propello session API so that nothing else has to
// know there are two credential sets: anonymous headers for login, and the
// authenticated headers every other call needs.
internal sealed class PropelloSession
{
    private readonly HttpClient _http;
    private readonly PropelloEndpoints _endpoints;
    private readonly ILogger _log;
    /// <summary>
    /// One GUID for each session instance, sent both with the anonymous login headers and with
    /// every authenticated call.
    /// </summary>
    private readonly string _clientId;
    /// <summary>
    /// Kept so that SendAsync can log in again on a 401.
    /// </summary>
    private string? _username;
    private string? _password;

    public PropelloSession(HttpClient http, PropelloEndpoints endpoints, ILogger log)
    {
        _http = http;
        _endpoints = endpoints;
        _log = log;
        _clientId = Guid.NewGuid().ToString();
    }

    public PropelloIdentity? Identity { get; private set; }

    /// <summary>
    /// Cookies are off, so only headers applied by the endpoint helpers reach the server. Accept
    /// ranks JSON and plain text at the default weight and anything else at 0.5.
    /// </summary>
    public static HttpClient CreateHttpClient(Uri baseUrl)
    {
        var handler = new HttpClientHandler
        {
            // Cookies are managed by hand rather than through a shared jar.
            UseCookies = false,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
        };

        return new HttpClient(handler)
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromMinutes(5),
            DefaultRequestHeaders =
            {
                UserAgent = { new ProductInfoHeaderValue("AlveTro.Propello", "1.0") },
                Accept =
                {
                    new MediaTypeWithQualityHeaderValue("application/json"),
                    new MediaTypeWithQualityHeaderValue("text/plain"),
                    new MediaTypeWithQualityHeaderValue("*/*", 0.5),
                },
            },
        };
    }

    public async Task LoginAsync(string username, string password, CancellationToken ct)
    {
        // The credentials are stored before the request, so a failed login still leaves them set.
        _username = username;
        _password = password;

        using var request = _endpoints.BuildLogin(username, password);
        _endpoints.ApplyAnonymousHeaders(request, _clientId, _http.BaseAddress);

        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        // 400, 401 and 403 count as a rejection of the credentials, and the error includes at most
        // 300 characters of the body.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden)
        {
            throw new PropelloAuthException(
                $"Propello rejected the login for '{username}' ({(int)response.StatusCode}): {Truncate(body)}");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new PropelloEndpointChangedException(
                $"Login returned {(int)response.StatusCode} from {_endpoints.LoginPath}.");
        }

        // Identity is replaced only when ReadLogin produces one; otherwise the previous value
        // stays.
        Identity = _endpoints.ReadLogin(PropelloEndpoints.ParseJson(body))
            ?? throw new PropelloEndpointChangedException(
                "Login succeeded but no auth_token came back.");
        _log.LogDebug("Login OK; tenant {Tenant}, branch {Branch}", Identity.Tenant, Identity.BranchId);
    }

    /// <summary>
    /// Takes a factory because a request message cannot be sent twice; it is called again for the
    /// retry. The caller owns and must dispose the returned response, whose body is still unread.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> buildRequest, string? app, CancellationToken ct)
    {
        var response = await SendOnceAsync(buildRequest(), app, ct);

        // A 401 mid-session means the session expired while we were working;
        // one fresh login and one retry is the whole recovery story.
        if (response.StatusCode == HttpStatusCode.Unauthorized && _username is not null)
        {
            response.Dispose();
            _log.LogInformation("Session expired; logging in again");
            // If the re-login is rejected, its exception propagates and no retry is made.
            await LoginAsync(_username, _password!, ct);
            return await SendOnceAsync(buildRequest(), app, ct);
        }

        return response;
    }

    /// <summary>
    /// A 500-character body becomes its first 300 characters plus "...".
    /// </summary>
    private static string Truncate(string text) =>
        text.Length <= 300 ? text : text[..300] + "...";

    private async Task<HttpResponseMessage> SendOnceAsync(
        HttpRequestMessage request, string? app, CancellationToken ct)
    {
        // Before login, Identity is null and the request goes out with no auth headers.
        if (Identity is not null)
        {
            _endpoints.ApplyAuthHeaders(request, Identity, _clientId, app);
        }

        // Headers-read rather than buffering: exports are large JSON blobs.
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }
}
