namespace AlveTro.Startup.Services;

using System.Text.RegularExpressions;

/// <summary>
/// Parses phase markers and heartbeat lines out of PowerShell script output.
/// </summary>
public static class ScriptOutputParser
{
    /// <summary>Matches phase-marker lines (<c>&gt;&gt; phase</c>).</summary>
    private static readonly Regex PhaseRegex = new Regex(
        @"^\s*>>\s*(?<phase>.+?)\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Matches heartbeat lines (<c>still working: label (elapsed)</c>).</summary>
    private static readonly Regex HeartbeatRegex = new Regex(
        @"still working:?\s*(?<label>[^(]+?)\s*\((?<elapsed>[\d:]+)\s+elapsed\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Pulls the most recent phase and heartbeat out of an output chunk. Both
    /// are null when the chunk has neither; when either appears more than once,
    /// the last match wins.
    /// </summary>
    /// <param name="chunk">One OutputDataReceived payload.</param>
    /// <returns>The phase, the heartbeat label, or null for each one absent.</returns>
    public static (string? Phase, string? Heartbeat) ParseChunk(string? chunk)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return (null, null);
        }

        string? phase = null;
        // Multiline makes ^ and $ match at each line, so a chunk holding several lines gives one
        // match per marker line and the last one is kept.
        foreach (Match match in PhaseRegex.Matches(chunk))
        {
            phase = match.Groups["phase"].Value;
        }

        string? heartbeat = null;
        // The label stops at the first "(". For example, "Still working: download (01:20 elapsed)"
        // gives "download".
        foreach (Match match in HeartbeatRegex.Matches(chunk))
        {
            heartbeat = match.Groups["label"].Value.Trim();
        }

        return (phase, heartbeat);
    }
}
