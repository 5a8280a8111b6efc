using System.Text.Json;

namespace AlveTro.Propello.Timing;

/// <summary>
/// <see cref="ITimingHistory"/> backed by a small JSON file — the last ten observations for
/// each operation. Meant for process-wide sharing: every connection (and the setup screen's
/// one-shot commands) learns from the same history, so the estimate printed before
/// an export reflects how long exports have really taken here rather than a guess each time.
/// </summary>
public sealed class JsonTimingHistory : ITimingHistory
{
    /// <summary>
    /// Ten samples per key is the window both the median and the on-disk file are bounded by; older
    /// entries are dropped first.
    /// </summary>
    private const int KeepSamples = 10;
    private readonly string _path;
    private readonly Dictionary<string, List<Sample>> _samples;
    /// <summary>
    /// One lock guards both the dictionary and the file write, so concurrent Record calls never
    /// interleave a save.
    /// </summary>
    private readonly object _gate = new();

    public JsonTimingHistory(string path)
    {
        _path = path;
        // Load never throws for a missing, unreadable or malformed file; the history then starts
        // empty and estimates fall back to their seeds.
        _samples = Load(path);
    }

    /// <summary>
    /// Where the JSON history lives. <c>%ProgramData%</c> rather than <c>%AppData%</c>,
    /// so the file is the same for anyone who runs the app on this machine.
    /// </summary>
    public static string DefaultPath(string tenantHost) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LorraBex", "Propello", $"timings_{tenantHost}.json");

    public TimeSpan Estimate(string key, double units, TimeSpan seed)
    {
        lock (_gate)
        {
            if (!_samples.TryGetValue(key, out var history) || history.Count == 0)
                return seed;
            // Per-unit seconds, with units floored at 1 so a zero-unit sample cannot divide by
            // zero.
            var perUnit = history.Select(s => s.Seconds / Math.Max(1, s.Units)).OrderBy(x => x).ToList();
            // Median rather than mean, so one slow outlier run does not skew the estimate. With
            // rates 2, 3, 9 the middle value is 3.
            double mid = perUnit[perUnit.Count / 2];
            // For an even count, average the two middle values: rates 2, 3, 5, 9 give (3 + 5) / 2
            // = 4 seconds per unit.
            if (perUnit.Count % 2 == 0)
                mid = (perUnit[perUnit.Count / 2 - 1] + perUnit[perUnit.Count / 2]) / 2;
            // Units are floored at 1 here as well, so an estimate for zero units costs one unit.
            return TimeSpan.FromSeconds(mid * Math.Max(1, units));
        }
    }

    public void Record(string key, double units, TimeSpan actual)
    {
        lock (_gate)
        {
            if (!_samples.TryGetValue(key, out var history))
                _samples[key] = history = new List<Sample>();
            // Units are stored already floored at 1, matching the floor used when estimating.
            history.Add(new Sample(DateTimeOffset.UtcNow, Math.Max(1, units), actual.TotalSeconds));
            if (history.Count > KeepSamples)
                history.RemoveRange(0, history.Count - KeepSamples);
            // The whole file is rewritten on every record while still holding the lock.
            Save();
        }
    }

    /// <summary>
    /// Persisting is a nicety; the app keeps running if it can't.
    /// </summary>
    private void Save()
    {
        try
        {
            // The directory may not exist on a fresh machine.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_samples, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static Dictionary<string, List<Sample>> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, List<Sample>>>(File.ReadAllText(path))
                       ?? new Dictionary<string, List<Sample>>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new Dictionary<string, List<Sample>>();
    }

    private sealed record Sample(DateTimeOffset At, double Units, double Seconds);
}
