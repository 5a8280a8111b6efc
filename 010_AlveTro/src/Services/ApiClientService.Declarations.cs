using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlveTro.Common.Models.SharedStrategy;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services
{
    /// <summary>
    /// Declarations the other ApiClientService parts use but do not declare.
    /// </summary>
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Targets probed in order by <see cref="InternetConnectionIsAvailableAsync"/> when no
        /// explicit url is given; the first that answers at all proves connectivity.
        /// </summary>
        private static readonly string[] ConnectivityCheckUrls =
        {
            "http://www.google.com",
            "http://www.microsoft.com",
        };

        /// <summary>
        /// Upload slots opened on the server and not yet finished, so a retry of the same file
        /// (same length and last write time) resumes the blocks already staged.
        /// </summary>
        private readonly ConcurrentDictionary<SlotCacheKey, AlveTro.Common.Models.DTO.IssueUploadSlotResponse> openUploadSlots = new();

        /// <summary>
        /// Identifies one file state for one issue; an edited or replaced file at the same path
        /// gives another key.
        /// </summary>
        private readonly record struct SlotCacheKey(int IssueId, string FilePath, long Length, DateTime LastWriteTimeUtc);

        /// <summary>
        /// Fetches the full definition of one shared strategy catalog entry.
        /// Returns null when offline, on a server error or on any failure.
        /// </summary>
        public async Task<SharedStrategyDefinition> GetSharedStrategyDefinitionAsync(string templateKey)
        {
            try
            {
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected) return null;

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl)) return null;

                string url = $"{serverUrl}/api/v2/SharedStrategy/{Uri.EscapeDataString(templateKey ?? string.Empty)}";
                using var client = CreateHttpClientWithTimeout(30);
                using var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(url));

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<SharedStrategyDefinition>(responseJson);
                }

                logger.LogWarning("{Method}: Server returned {Status} for {TemplateKey}", nameof(GetSharedStrategyDefinitionAsync), response.StatusCode, templateKey);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(GetSharedStrategyDefinitionAsync));
            }
            return null;
        }

        /// <summary>
        /// Publishes a strategy definition to the shared catalog.
        /// Returns the server's answer, or null on any failure.
        /// </summary>
        public async Task<PublishSharedStrategyResponse> PublishSharedStrategyAsync(PublishSharedStrategyRequest request)
        {
            if (request == null)
            {
                logger.LogWarning("{Method} called with null request", nameof(PublishSharedStrategyAsync));
                return null;
            }

            try
            {
                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl)) return null;

                string json = JsonConvert.SerializeObject(request);

                using var client = CreateHttpClientWithTimeout(30);
                using var response = await SendWithAuthRetryAsync(client,
                    () => client.PostAsync($"{serverUrl}/api/v2/SharedStrategy",
                        new StringContent(json, Encoding.UTF8, "application/json")));

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<PublishSharedStrategyResponse>(responseJson);
                }

                logger.LogWarning("{Method}: Server returned {Status}", nameof(PublishSharedStrategyAsync), response.StatusCode);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(PublishSharedStrategyAsync));
            }
            return null;
        }
    }
}
