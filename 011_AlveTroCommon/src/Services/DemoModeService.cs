/*
 * Keeps the demo-mode state as indented JSON in a file under the common application data path, and
 * caches the loaded object in memory behind a lock. The file is read at most once until SaveState
 * or ClearState replaces the cache, and both of those raise DemoModeChanged after leaving the
 * lock. A missing, empty, unreadable or null-deserializing file yields a default state. That
 * default is cached as well, so later changes to the file go unseen.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

public class DemoModeService : IDemoModeService
{
    private readonly ILogger<DemoModeService> _logger;
    private readonly object _lock = new();
    private DemoModeState? _cachedState;

    private static string StateFilePath =>
        Path.Combine(
            PathHelper.GetCommonApplicationDataLorraBexApplicationPath(
                LorraBexApplicationType.AlveTro),
            "DemoModeState.json");

    /// <summary>
    /// The first access may read the file through LoadState.
    /// </summary>
    public bool IsInDemoMode => LoadState().IsInDemoMode;

    public string? CurrentDemoVendor
    {
        get
        {
            var state = LoadState();
            // A stored vendor is hidden whenever demo mode is off.
            return state.IsInDemoMode ? state.DemoVendor : null;
        }
    }

    public event EventHandler<bool>? DemoModeChanged;

    /// <summary>
    /// WhenWritingNull leaves null properties out of the file entirely.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null, // Keep PascalCase for C# model compatibility
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public DemoModeService(ILogger<DemoModeService> logger)
    {
        _logger = logger;
    }

    public DemoModeState LoadState()
    {
        lock (_lock)
        {
            // Returns the same cached instance each time, so changes a caller makes to it are
            // shared but not written to disk.
            if (_cachedState is not null)
                return _cachedState;

            try
            {
                var path = StateFilePath;
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var state = JsonSerializer.Deserialize<DemoModeState>(json, JsonOptions);
                        if (state is not null)
                        {
                            _cachedState = state;
                            return state;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load demo mode state from {Path}", StateFilePath);
            }

            // The default is cached on every failure path, so reading is not retried until a save
            // or clear happens.
            _cachedState = new DemoModeState();
            return _cachedState;
        }
    }

    public void SaveState(DemoModeState state)
    {
        lock (_lock)
        {
            try
            {
                var path = StateFilePath;
                var dir = Path.GetDirectoryName(path)!;
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(state, JsonOptions);
                File.WriteAllText(path, json);
                // The cache is replaced only after the write succeeds. On failure the exception is
                // rethrown, the old cache stays, and no event fires.
                _cachedState = state;

                _logger.LogInformation("Demo mode state saved: IsInDemoMode={IsDemo}, Vendor={Vendor}",
                    state.IsInDemoMode, state.DemoVendor);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save demo mode state to {Path}", StateFilePath);
                throw;
            }
        }

        // The event is raised after the lock is released, so handlers run without holding it.
        DemoModeChanged?.Invoke(this, state.IsInDemoMode);
    }

    public void ClearState()
    {
        lock (_lock)
        {
            try
            {
                var path = StateFilePath;
                if (File.Exists(path))
                    File.Delete(path);

                // The cache is reset to the default even when no file existed.
                _cachedState = new DemoModeState();
                _logger.LogInformation("Demo mode state cleared");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear demo mode state file");
                throw;
            }
        }

        // Always reports false, because a cleared state is not in demo mode.
        DemoModeChanged?.Invoke(this, false);
    }
}
