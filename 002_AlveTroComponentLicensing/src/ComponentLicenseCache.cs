/*
 * Keeps licence entries keyed by component name in a dictionary that is loaded lazily from an
 * AES-encrypted JSON file on first use and rewritten whole after each change. The AES key and IV
 * come from PBKDF2 over machine, user, processor-count and OS strings plus a random 16-byte salt
 * stored beside the cache under DPAPI current-user protection. Every public call takes one lock,
 * so loading and persisting run under it. A file that cannot be read or decrypted at load is
 * deleted and replaced by an empty cache. A failed persist is only logged, so memory can end up
 * ahead of disk.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlveTro.ComponentLicensing;

/// <summary>
/// Encrypted, machine-bound cache for sub-component licence validations (currently the
/// Tom Tom SDK). Bootstrap space: <c>AppData\Local\LorraBex\AlveTro\component_licenses.enc</c>.
///
/// AES/PBKDF2 with key + IV derived from a DPAPI-protected salt bound to the user profile.
/// File is per-Windows-user (not per-branch);
/// keyed by <c>component_name</c> so the same cache tolerates future SDK components.
/// </summary>
public class ComponentLicenseCache : IComponentLicenseCache
{
    /// <summary>
    /// Both files sit in the same directory chosen by the constructor.
    /// </summary>
    private const string CacheFileName = "component_licenses.enc";
    private const string SaltFileName = "component_licenses.salt";
    private const int Pbkdf2Iterations = 10000;
    /// <summary>
    /// 32 + 16 = 48 bytes are derived at once: the first 32 become the AES-256 key and the last 16
    /// the IV.
    /// </summary>
    private const int KeyBytes = 32;
    private const int IVBytes = 16;

    private readonly string _cacheFilePath;
    private readonly string _saltFilePath;
    private readonly ILogger<ComponentLicenseCache> _logger;
    /// <summary>
    /// Guards _cache and all file access; each public method holds it for its whole body.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Stays null until the first EnsureLoaded and is never null after that, which is what makes
    /// the later null-forgiving uses valid.
    /// </summary>
    private Dictionary<string, ComponentLicenseEntry>? _cache;

    /// <summary>
    /// The directory is created eagerly (a no-op if it already exists), so later writes of the salt
    /// and cache files do not fail on a missing folder.
    /// </summary>
    public ComponentLicenseCache(ILogger<ComponentLicenseCache> logger, string? cacheDirectory = null)
    {
        _logger = logger;
        var dir = cacheDirectory
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LorraBex", "AlveTro");
        Directory.CreateDirectory(dir);
        _cacheFilePath = Path.Combine(dir, CacheFileName);
        _saltFilePath  = Path.Combine(dir, SaltFileName);
    }

    public ComponentLicenseEntry? Get(string componentName)
    {
        lock (_lock)
        {
            EnsureLoaded();
            // An unknown name yields null rather than throwing.
            return _cache!.TryGetValue(componentName, out var entry) ? entry : null;
        }
    }

    public void Set(string componentName, ComponentLicenseEntry entry)
    {
        lock (_lock)
        {
            EnsureLoaded();
            // A name that is already present is overwritten, and the whole dictionary is written
            // back at once.
            _cache![componentName] = entry;
            PersistNoLock();
        }
    }

    public void Invalidate(string componentName)
    {
        lock (_lock)
        {
            EnsureLoaded();
            // Only an actual removal logs and rewrites the file; an unknown name changes nothing
            // on disk.
            if (_cache!.Remove(componentName))
            {
                _logger.LogInformation("Component license cache invalidated for {Component}", componentName);
                PersistNoLock();
            }
        }
    }

    /// <summary>
    /// Callers must hold _lock; the file is read at most once per instance, so later changes made
    /// to it by others are not seen.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_cache is not null) return;
        if (!File.Exists(_cacheFilePath))
        {
            _cache = new Dictionary<string, ComponentLicenseEntry>();
            return;
        }
        try
        {
            var encrypted = File.ReadAllBytes(_cacheFilePath);
            // The key is rebuilt from current machine values. If any of them differs from when the
            // file was written, such as the OS version string, decryption fails and the catch
            // below resets the cache.
            var (key, iv) = DeriveKeyAndIV();
            var json = DecryptAes(encrypted, key, iv);
            // A file whose JSON is the literal null deserializes to null, hence the empty
            // fallback.
            _cache = JsonSerializer.Deserialize<Dictionary<string, ComponentLicenseEntry>>(json)
                     ?? new Dictionary<string, ComponentLicenseEntry>();
            _logger.LogDebug("Component license cache loaded ({Count} entries)", _cache.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Component license cache unreadable — starting fresh");
            _cache = new Dictionary<string, ComponentLicenseEntry>();
            try
            {
                // Deleting keeps the next load from failing the same way.
                File.Delete(_cacheFilePath);
            }
            catch
            {
                // Best effort; a stale file is overwritten on the next persist.
            }
        }
    }

    /// <summary>
    /// Assumes the caller holds _lock, as the name says.
    /// </summary>
    private void PersistNoLock()
    {
        try
        {
            var json = JsonSerializer.Serialize(_cache);
            var (key, iv) = DeriveKeyAndIV();
            var encrypted = EncryptAes(json, key, iv);
            File.WriteAllBytes(_cacheFilePath, encrypted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist component license cache");
        }
    }

    private (byte[] key, byte[] iv) DeriveKeyAndIV()
    {
        var salt = GetOrCreateSalt();
        // ProcessorCount is appended as digits with no separators, e.g. "BOX" + "user1" + 8 gives
        // "BOXuser18" followed by the OS text.
        var passphrase = Environment.MachineName
                       + Environment.UserName
                       + Environment.ProcessorCount
                       + Environment.OSVersion?.ToString();
        var derived = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, KeyBytes + IVBytes);
        // The salt and passphrase do not change between calls, so every write reuses the same key
        // and IV until one of those inputs changes.
        return (derived[..KeyBytes], derived[KeyBytes..]);
    }

    private byte[] GetOrCreateSalt()
    {
        if (File.Exists(_saltFilePath))
        {
            try
            {
                // CurrentUser scope means another Windows account cannot unprotect this salt and
                // lands in the regeneration path.
                return ProtectedData.Unprotect(File.ReadAllBytes(_saltFilePath), null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                _logger.LogWarning("Component license cache salt unreadable (DPAPI) — regenerating");
            }
            catch
            {
                // Unreadable salt — fall through and regenerate. Acceptable degradation for cache.
            }
        }
        // A new salt changes the derived key, so any existing cache file stops decrypting and is
        // discarded on load.
        var salt = new byte[IVBytes];
        RandomNumberGenerator.Fill(salt);
        // An exception here is not caught locally; it reaches the catch in EnsureLoaded or
        // PersistNoLock.
        File.WriteAllBytes(_saltFilePath, ProtectedData.Protect(salt, null, DataProtectionScope.CurrentUser));
        return salt;
    }

    private static byte[] EncryptAes(string plainText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var encryptor = aes.CreateEncryptor();
        var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        // CBC with PKCS7 pads to the next 16-byte multiple, e.g. 20 bytes of JSON give 32 bytes of
        // ciphertext and 32 bytes give 48.
        return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
    }

    private static string DecryptAes(byte[] cipherBytes, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        // A wrong key or damaged file usually fails the padding check here and throws, which
        // EnsureLoaded treats as unreadable.
        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return System.Text.Encoding.UTF8.GetString(plainBytes);
    }
}
