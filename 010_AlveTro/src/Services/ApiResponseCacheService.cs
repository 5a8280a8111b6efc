/*
 * Stores serialized objects as files named after their cache key in one directory, and judges
 * freshness by each file's last write time. Keys ending in ".enc" are encrypted with Windows DPAPI
 * for the current user, so only the same user account can read them back. SetAsync and
 * ReadFileAsync take a per-key semaphore, so reads and writes of one key within this process do
 * not overlap. Remove, ClearAll and PurgeExpired delete files without taking it. Every public
 * method logs and swallows errors: reads return null and writes just return.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// File-based API response cache (an "ApiCache" folder under the writable application data location).
/// </summary>
public class ApiResponseCacheService : IApiResponseCacheService
{
    /// <summary>
    /// Indented output keeps plain cache files readable, and case-insensitive reading tolerates
    /// property casing that differs from T's.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly ILogger<ApiResponseCacheService> _logger;
    /// <summary>
    /// Chosen once in the constructor; every key becomes a file name directly under it.
    /// </summary>
    private readonly string _cacheDirectory;
    /// <summary>
    /// One semaphore per cache key, created on first use and kept for the lifetime of the instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

    public ApiResponseCacheService(ILogger<ApiResponseCacheService> logger)
    {
        _logger = logger;

        // Try the shared ProgramData location first. When the process can't write there
        // (the common case for a per-user install on a non-admin Terminal Server account),
        // fall back to the always-writable LocalApplicationData location so the cache —
        // which serves as offline-launch fallback data — still works instead of failing
        // every write. See PathHelper.GetWritableApplicationDataSubPath.
        _cacheDirectory = PathHelper.GetWritableApplicationDataSubPath(LorraBexApplicationType.AlveTro, "ApiCache", out bool usedUserOnly);

        // usedUserOnly reports that the per-user location was chosen; it is only logged.
        if (usedUserOnly)
        {
            _logger.LogInformation(
                "API cache: the shared ProgramData location is not writable by this user " +
                "— using the per-user cache at {CacheDirectory} instead.", _cacheDirectory);
        }
    }

    /// <summary>
    /// Returns cached data only if its TTL has not expired.
    /// </summary>
    public async Task<T?> GetAsync<T>(string cacheKey, TimeSpan ttl) where T : class
    {
        try
        {
            var filePath = GetFilePath(cacheKey);
            if (!File.Exists(filePath))
                return null;

            // Age comes from the file's last write time, so each SetAsync restarts it. A file
            // written 10 minutes ago is returned for a 15-minute ttl and ignored for a 5-minute
            // one. Expired files stay on disk for GetExpiredAsync.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(filePath);
            if (age > ttl)
            {
                _logger.LogDebug("Cache expired for {CacheKey} (age: {Age})", cacheKey, age);
                return null;
            }

            // Decryption or JSON failures inside ReadFileAsync end in the catch below and read as
            // a miss.
            return await ReadFileAsync<T>(filePath, cacheKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading cache for {CacheKey}", cacheKey);
            return null;
        }
    }

    /// <summary>
    /// Returns cached data regardless of TTL (up to MaxFallbackAge), for offline fallback.
    /// </summary>
    public async Task<T?> GetExpiredAsync<T>(string cacheKey) where T : class
    {
        try
        {
            var filePath = GetFilePath(cacheKey);
            if (!File.Exists(filePath))
                return null;

            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(filePath);
            // Same age test as GetAsync, but against the fixed ApiCacheTtl.MaxFallbackAge limit
            // instead of a caller TTL.
            if (age > ApiCacheTtl.MaxFallbackAge)
            {
                _logger.LogDebug("Cache too old for fallback {CacheKey} (age: {Age})", cacheKey, age);
                return null;
            }

            return await ReadFileAsync<T>(filePath, cacheKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading expired cache for {CacheKey}", cacheKey);
            return null;
        }
    }

    /// <summary>
    /// Writes response data to the cache file.
    /// </summary>
    public async Task SetAsync<T>(string cacheKey, T value) where T : class
    {
        var fileLock = GetLock(cacheKey);
        await fileLock.WaitAsync();
        try
        {
            var filePath = GetFilePath(cacheKey);
            // Serialized before the format is chosen, so encrypted and plain entries hold the same
            // indented JSON.
            var json = JsonSerializer.Serialize(value, _jsonOptions);

            if (IsEncrypted(cacheKey))
            {
                var plainBytes = Encoding.UTF8.GetBytes(json);
                // No extra entropy is passed, so the bytes decrypt only for the same Windows user
                // with null entropy, as ReadFileAsync does.
                var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                await File.WriteAllBytesAsync(filePath, encryptedBytes);
            }
            else
            {
                await File.WriteAllTextAsync(filePath, json);
            }

            _logger.LogDebug("Cached {CacheKey}", cacheKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error writing cache for {CacheKey}", cacheKey);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// Removes a single cache entry.
    /// </summary>
    public void Remove(string cacheKey)
    {
        try
        {
            var filePath = GetFilePath(cacheKey);
            if (File.Exists(filePath))
            {
                // A missing file makes this a no-op, so removing an absent key only skips.
                File.Delete(filePath);
                _logger.LogDebug("Removed cache {CacheKey}", cacheKey);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error removing cache {CacheKey}", cacheKey);
        }
    }

    /// <summary>
    /// Removes all cache files.
    /// </summary>
    public void ClearAll()
    {
        try
        {
            if (!Directory.Exists(_cacheDirectory))
                return;

            // Each file is deleted on its own, so a locked or undeletable file is logged and
            // skipped instead of stopping the sweep.
            foreach (var file in Directory.EnumerateFiles(_cacheDirectory))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error deleting cache file {File}", file);
                }
            }

            _logger.LogInformation("Cleared all API cache files");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error clearing API cache");
        }
    }

    /// <summary>
    /// Deletes all cache files whose last-write age exceeds <paramref name="maxAge"/>.
    /// </summary>
    public void PurgeExpired(TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(_cacheDirectory))
                return;

            int deleted = 0;
            foreach (var file in Directory.EnumerateFiles(_cacheDirectory))
            {
                try
                {
                    // Same last-write age test as the readers: with a maxAge of one day, a file
                    // last written 25 hours ago is deleted and one written 23 hours ago is kept.
                    var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
                    if (age > maxAge)
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error purging cache file {File}", file);
                }
            }

            // Logs only when something was removed, so runs on a fresh cache stay quiet.
            if (deleted > 0)
                _logger.LogInformation("Purged {Count} expired API cache files", deleted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error purging expired cache");
        }
    }

    /// <summary>
    /// Callers check existence and age before calling, without the lock, so the file can vanish in
    /// between. The resulting exception reaches the caller's catch and reads as a miss.
    /// </summary>
    private async Task<T?> ReadFileAsync<T>(string filePath, string cacheKey) where T : class
    {
        var fileLock = GetLock(cacheKey);
        await fileLock.WaitAsync();
        try
        {
            string json;
            // The key, not the file contents, decides the format, so a plain file under a ".enc"
            // key fails to decrypt and comes back as a miss.
            if (IsEncrypted(cacheKey))
            {
                var encryptedBytes = await File.ReadAllBytesAsync(filePath);
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(plainBytes);
            }
            else
            {
                json = await File.ReadAllTextAsync(filePath);
            }
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// The key is used verbatim as the file name, so keys must be valid file names.
    /// </summary>
    private string GetFilePath(string cacheKey) => Path.Combine(_cacheDirectory, cacheKey);

    /// <summary>
    /// The match ignores case, so "token.ENC" is encrypted too.
    /// </summary>
    private static bool IsEncrypted(string cacheKey) =>
        cacheKey.EndsWith(".enc", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Readers and writers of a key share this semaphore, which allows one holder at a time.
    /// </summary>
    private SemaphoreSlim GetLock(string cacheKey) =>
        _fileLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
}
