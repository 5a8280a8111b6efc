/*
 * Wraps every call the diagnostic tool makes to one remote API: fetching the vendor list, checking
 * a store's license, downloading a database creation script and a command catalog, and posting
 * session records. Each request method builds a fresh client through CreateClient, which applies a
 * 15-second timeout and, once SetBearerToken has been called, a bearer header, so the token must
 * be set before the calls that need it. No request method lets an exception escape, cancellation
 * included. Instead, the vendor and command fetches return embedded lists, the license and script
 * fetches return null, and the session post only logs.
 */
using AlveTro.Common.Models.DTO;
using AlveTro.DiagnosticTool.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace AlveTro.DiagnosticTool.Services;

public class DiagnosticApiClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DiagnosticApiClient> _logger;
    /// <summary>
    /// Every endpoint path in this class is appended to this root.
    /// </summary>
    private const string BaseUrl = "https://www.retail-tools.example";

    /// <summary>
    /// Null until SetBearerToken runs, and while it is null clients are created without an
    /// Authorization header.
    /// </summary>
    private string? _bearerToken;

    public DiagnosticApiClient(IHttpClientFactory httpClientFactory, ILogger<DiagnosticApiClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public void SetBearerToken(string token)
    {
        _bearerToken = token;
    }

    /// <summary>Fetch the vendor selector list from the API. Falls back to embedded list on network failure.</summary>
    public async Task<List<VendorOption>> GetVendorsAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            // GetStringAsync throws on a non-success status code, so an error response takes the
            // same fallback path as a network failure.
            var response = await client.GetStringAsync($"{BaseUrl}/api/diagnostics/vendors", ct);
            // A JSON body of null yields an empty list rather than the fallback list, and an empty
            // array is returned as is.
            return JsonConvert.DeserializeObject<List<VendorOption>>(response) ?? new List<VendorOption>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch vendor list from API");
            return GetFallbackVendors();
        }
    }

    /// <summary>Validate store number + vendor via API license endpoint.</summary>
    public async Task<SoftwareLicenseDetailModelDTO?> GetLicenseAsync(
        string storeNumber, int vendorId, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            // A new GUID is generated on every call, so repeated license checks from the same
            // machine send different PCGUID values.
            var request = new ApplicationLicenseRequestModel
            {
                StoreNumber = storeNumber,
                VendorId = vendorId,
                PCGUID = Guid.NewGuid().ToString(),
                PCName = Environment.MachineName,
                RSApplicationId = "MM",
                ValuesDictionary = new Dictionary<string, string>()
            };
            var content = new StringContent(
                JsonConvert.SerializeObject(request),
                Encoding.UTF8,
                "application/json");
            // Unlike GetStringAsync, PostAsync does not throw on an error status, which is why the
            // status is checked explicitly below.
            var response = await client.PostAsync($"{BaseUrl}/api/ApplicationLicense", content, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("License API returned {StatusCode} for store {StoreNumber}",
                    response.StatusCode, storeNumber);
                // Callers receive null both for an error status and for an exception, so the two
                // cases cannot be told apart from the return value.
                return null;
            }
            var json = await response.Content.ReadAsStringAsync(ct);
            return JsonConvert.DeserializeObject<SoftwareLicenseDetailModelDTO>(json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License check failed for store {StoreNumber}", storeNumber);
            return null;
        }
    }

    /// <summary>Fetch the DB creation SQL script from the API. Returns null if unavailable.</summary>
    public async Task<string?> GetDbCreationScriptAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            // Any error status throws here and is turned into null, the same as a network failure.
            return await client.GetStringAsync($"{BaseUrl}/api/diagnostics/scripts/db-creation", ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch DB creation script from API — will use embedded fallback");
            return null;
        }
    }

    /// <summary>Fetch the Claude command catalog from the API.</summary>
    public async Task<List<ClaudeCommand>?> GetClaudeCommandsAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            var json = await client.GetStringAsync($"{BaseUrl}/api/diagnostics/claude-commands", ct);
            var result = JsonConvert.DeserializeObject<List<ClaudeCommand>>(json);
            // Both a null result and an empty list fall back to the defaults. For example, a body
            // of "[]" gives Count 0, and a body of "null" makes the comparison false.
            return result?.Count > 0 ? result : GetDefaultClaudeCommands();
        }
        catch
        {
            // This is the only catch in the class that logs nothing, so a failed catalog fetch
            // leaves no trace.
            return GetDefaultClaudeCommands();
        }
    }

    /// <summary>Post an anonymized diagnostic session to the API. Errors are logged but not thrown.</summary>
    public async Task PostSessionAsync(DiagnosticSession session, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            var json = JsonConvert.SerializeObject(session);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The response is discarded, so only exceptions from sending reach the warning below.
            await client.PostAsync($"{BaseUrl}/api/diagnostics/sessions", content, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to post diagnostic session — continuing without logging");
        }
    }

    private HttpClient CreateClient()
    {
        // The factory returns a new HttpClient instance each time, so the timeout and header set
        // here stay with this one call.
        var client = _httpClientFactory.CreateClient("DiagnosticApi");
        // When the timeout elapses, the request fails with a cancellation exception, which the
        // calling method's catch handles.
        client.Timeout = TimeSpan.FromSeconds(15);
        if (_bearerToken is not null)
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _bearerToken);
        return client;
    }

    /// <summary>Embedded fallback — used when API is unreachable.</summary>
    private static List<VendorOption> GetFallbackVendors() =>
    [
        new VendorOption("SYBEFEN", "VelleRex"),
        new VendorOption("EJ", "Emery Jensen"),
        new VendorOption("DRAVEZA", "Do it Best"),
        new VendorOption("ORG", "Orgill"),
        new VendorOption("UH", "United Hardware"),
    ];

    /// <summary>
    /// Used whenever the remote catalog cannot be fetched, deserializes to null, or is empty. The
    /// expression body builds a new list on every call.
    /// </summary>
    private static List<ClaudeCommand> GetDefaultClaudeCommands() =>
    [
        new ClaudeCommand(
            "upgrade-sql",
            "Upgrade SQL Server",
            "Check the installed SQL Server version and walk through upgrading to SQL Server 2022 Express",
            "Please check the current SQL Server version and help me upgrade to the latest version (SQL Server 2022 Express). Use get_installed_software first to see what's installed, then guide me through the upgrade."),

        new ClaudeCommand(
            "check-database",
            "Check Database",
            "Run a comprehensive AlveTro database health check",
            "Please run a comprehensive AlveTro database health check. Check row counts for key tables (SybefenCatalogRecords, SybefenZoneRecords, Store, ApplicationSettings), look for sync issues, and review the application log for recent errors."),
    ];
}
