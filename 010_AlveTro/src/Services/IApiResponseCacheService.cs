namespace AlveTro.Services;

/// <summary>
/// API response cache with time-to-live. GetAsync honours the ttl; for example, with a 1-hour ttl
/// an entry stored 2 hours ago returns null. GetExpiredAsync would still return that entry as a
/// fallback when the live call fails.
/// </summary>
public interface IApiResponseCacheService
{
    /// <summary>
    /// Returns cached value when it exists and its BestBefore has not passed.
    /// </summary>
    Task<T?> GetAsync<T>(string cacheKey, TimeSpan ttl) where T : class;

    /// <summary>
    /// Returns cached value regardless of expiration (soft fallback when the API call fails).
    /// </summary>
    Task<T?> GetExpiredAsync<T>(string cacheKey) where T : class;

    /// <summary>
    /// Stores <paramref name="value"/> under <paramref name="cacheKey"/>, replacing any existing entry.
    /// </summary>
    Task SetAsync<T>(string cacheKey, T value) where T : class;

    /// <summary>
    /// Removes one cache entry. Safe no-op when the key does not exist.
    /// </summary>
    void Remove(string cacheKey);

    /// <summary>
    /// Removes all API response cache rows.
    /// </summary>
    void ClearAll();

    /// <summary>
    /// Deletes rows whose expiration is older than <paramref name="maxAge"/>.
    /// </summary>
    void PurgeExpired(TimeSpan maxAge);
}
