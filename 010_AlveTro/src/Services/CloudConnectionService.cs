using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services;

/// <summary>
/// Implementation of ICloudConnectionService that fetches cloud connection strings from the API
/// with TTL-based caching (1 hour) and direct SQL connection test.
/// Returns an empty string when the API cannot supply one, so the proxy API can be used instead.
/// </summary>
public class CloudConnectionService : ICloudConnectionService
{
   private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(1);

   private readonly IApiClientService _apiClient;
   private readonly IServiceProvider _serviceProvider;
   private readonly ILogger<CloudConnectionService> _logger;
   private string? _cachedConnectionString;
   private IApiTokenManager? _tokenManager;
   /// <summary>
   /// Resolved lazily from the service provider on first use instead of being taken in the
   /// constructor.
   /// </summary>
   private IApiTokenManager TokenManager => _tokenManager ??= _serviceProvider.GetRequiredService<IApiTokenManager>();
   /// <summary>
   /// MinValue makes the cache count as expired until the first successful fetch.
   /// </summary>
   private DateTime _cacheExpiresUtc = DateTime.MinValue;

   public CloudConnectionService(
      IApiClientService apiClient,
      IServiceProvider serviceProvider,
      ILogger<CloudConnectionService> logger)
   {
      _apiClient = apiClient;
      _serviceProvider = serviceProvider;
      _logger = logger;
   }

   /// <summary>
   /// Clears the cached connection string so the next call fetches a fresh one from the API.
   /// </summary>
   public void InvalidateCache()
   {
      _cachedConnectionString = null;
      _cacheExpiresUtc = DateTime.MinValue;
   }

   /// <summary>
   /// Gets the cloud connection string, using TTL-based cache to avoid hitting cloud DB on every call
   /// </summary>
   public async Task<string> GetConnectionStringAsync()
   {
      // Return cached string if still valid
      if (_cachedConnectionString is not null && DateTime.UtcNow < _cacheExpiresUtc)
         return _cachedConnectionString;

      // Get from API on first call or after cache expires — API is the source of truth
      var apiResult = await FetchFromApiAsync();
      // Failures are not cached, so every call after a failed fetch tries the API again.
      if (apiResult is not null)
      {
         _cachedConnectionString = apiResult;
         _cacheExpiresUtc = DateTime.UtcNow.Add(CacheDuration);
         var host = GetHostFromConnectionString(apiResult);
         _logger.LogInformation("Obtained cloud connection string from API — server: {Host} (cached for {Duration})",
            host, CacheDuration);
         return apiResult;
      }

      // No built-in fallback — callers that fail to obtain a connection string should use the
      // HTTPS API proxy instead.
      _logger.LogWarning("Cloud connection string could not be obtained from API");
      // An empty string, never null, is the failure value; TestDirectConnectionAsync returns false
      // for it.
      return string.Empty;
   }

   private static string GetHostFromConnectionString(string connectionString)
   {
      // Only used for log text; a string the builder cannot parse is logged as "(unknown)" instead
      // of throwing.
      try { return new SqlConnectionStringBuilder(connectionString).DataSource; } catch { return "(unknown)"; }
   }

   /// <summary>
   /// Fetches the connection string from the .NET API CloudSyncController
   /// </summary>
   private async Task<string?> FetchFromApiAsync()
   {
      try
      {
         var apiUrl = await _apiClient.GetLorraBexServerUrlAsync();
         if (string.IsNullOrEmpty(apiUrl))
            return null;

         // A new client with a 10-second timeout is made and disposed on each fetch; a timeout
         // lands in the catch below and yields null.
         using var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };

         // Add JWT Bearer token for authentication
         try
         {
            // Any token failure is swallowed and the request goes out without Authorization; the
            // server decides whether that is accepted.
            var token = await TokenManager.GetTokenAsync();
            if (!string.IsNullOrEmpty(token))
            {
               httpClient.DefaultRequestHeaders.Authorization =
                  new AuthenticationHeaderValue("Bearer", token);
            }
         }
         catch
         {
            // Continue without auth header
         }

         using var content = new StringContent("{}", Encoding.UTF8, "application/json");
         var url = apiUrl + "/api/v2/CloudSync/ConnectionString";
         using var response = await httpClient.PostAsync(url, content);

         if (response.IsSuccessStatusCode)
         {
            var responseJson = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<CloudConnectionResponse>(responseJson);

            // A success response with a missing or empty ConnectionString is treated as a failure
            // and gives null.
            if (result is not null && !string.IsNullOrEmpty(result.ConnectionString))
               return result.ConnectionString;
         }
         else
         {
            _logger.LogWarning("Cloud connection string request failed: {Status}", response.StatusCode);
         }
      }
      catch (Exception ex)
      {
         // Logged at Debug level, so network or parse failures are quiet at default levels; the
         // caller's warning still reports the failure.
         _logger.LogDebug(ex, "Failed to fetch cloud connection string from API, will use fallback");
      }

      return null;
   }

   /// <summary>
   /// Tests if a SQL connection can be opened from the local network using the given connection string.
   /// Hard limit: 5 seconds.
   /// Returns false if connection fails or times out — callers should fall back to HTTPS API.
   /// </summary>
   public async Task<bool> TestDirectConnectionAsync(string connectionString)
   {
      if (string.IsNullOrWhiteSpace(connectionString))
         return false;

      var host = GetHostFromConnectionString(connectionString);
      try
      {
         // The 5-second ConnectTimeout covers opening the connection only.
         var builder = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 5 };
         await using var conn = new SqlConnection(builder.ConnectionString);
         await conn.OpenAsync();
         // The log names port 1433, but the port actually used comes from the connection string.
         _logger.LogInformation("Direct SQL connection test passed — {Host} is reachable on port 1433", host);
         return true;
      }
      catch (Exception ex)
      {
         // Every exception becomes false with only its message logged, so callers can switch to
         // the HTTPS proxy.
         _logger.LogWarning("Direct SQL connection test failed for {Host} — will use HTTPS API proxy. Reason: {Message}", host, ex.Message);
         return false;
      }
   }

   #region Private Models

   private class CloudConnectionResponse
   {
      public string ConnectionString { get; set; } = "";
      public DateTime IssuedAtUtc { get; set; }
   }

   #endregion
}
