namespace AlveTro.Startup.Services;

/// <summary>
/// Accumulates streamed child-process output (a PowerShell transcript) and keeps only the last few
/// (three by default) substantive lines, with a partial-line carry across
/// <c>OutputDataReceived</c> chunks.
/// </summary>
/// <remarks>
/// WHY a view model of substantive lines rather than the raw stream: the Add Computer transcript
/// is ~25 lines of configurator output bracketed by PowerShell boilerplate (a long row of asterisks
/// and the <c>Windows PowerShell transcript ...</c> header / <c>Start time: / Username: /
/// RunAs User: /</c> ... metadata block written by Start-Transcript). That boilerplate gave the
/// progress window a ~10-line always-visible head and pushed most of the configurator output below
/// it, where the fixed-height clipped dialog could reveal only a three-line tail. Filtering it HERE,
/// at view-model construction, means the dialog's three-line tail shows real configurator status
/// rather than transcript chrome.
/// </remarks>
public sealed class RecentOutputLines
{
    // Leading metadata keys Start-Transcript writes ("Key: value"). Removed once at the head; the
    // configurator's own output never uses ": " as a prefix, so this cannot strip real status.
    private static readonly string[] TranscriptHeaderKeys =
    {
        "Start time",
        "End time",
        "Username",
        "RunAs User",
        "Configuration Name",
        "Machine",
        "Host Application",
        "Process ID",
        "PSVersion",
        "PSEdition",
        "PSCompatibleVersions",
        "BuildVersion",
        "CLRVersion",
        "WSManStackVersion",
        "PSRemotingProtocolVersion",
        "SerializationVersion",
        "OS",
    };

    private readonly int _capacity;
    private readonly Queue<string> _lines;
    private string _partial;

    public RecentOutputLines(int capacity = 3)
    {
        // A capacity of zero or less keeps nothing, because the trim loop empties the queue after
        // every enqueue.
        _capacity = capacity;
        _lines = new Queue<string>();
        _partial = string.Empty;
    }

    /// <summary>The retained substantive lines, joined - the headline tail text.</summary>
    public string Text => string.Join(Environment.NewLine, _lines);

    /// <summary>Clears all lines and the partial-line carry (e.g. on a new run).</summary>
    public void Clear()
    {
        _lines.Clear();
        _partial = string.Empty;
    }

    /// <summary>
    /// Appends a streamed chunk, carrying any unbroken tail across calls and keeping only the last
    /// <see cref="_capacity"/> substantive lines. Returns true when the retained tail changed.
    /// </summary>
    public bool Append(string chunk)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return false;
        }

        // Prepending the carried partial means a line split across two chunks is only judged once
        // it is whole.
        var buffer = _partial + chunk;
        var parts = buffer.Split('\n');
        // The last split element is always incomplete, or empty when the chunk ends in '\n', so it
        // is held back; a final line without a newline is never shown.
        _partial = parts[parts.Length - 1]; // carry the unbroken tail across chunks
        var changed = false;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // Every completed line is processed, so "changed" is true if any line was kept, even
            // if it was later evicted in the same call.
            changed |= AddLine(parts[i]);
        }

        return changed;
    }

    private bool AddLine(string raw)
    {
        // Trim also removes a trailing '\r' left from CRLF output.
        var line = raw.Trim();
        if (line.Length == 0 || IsTranscriptBoilerplate(line))
        {
            return false;
        }

        _lines.Enqueue(line);
        while (_lines.Count > _capacity)
        {
            // Oldest lines go first: with capacity 3, appending lines a, b, c, d leaves b, c, d.
            _lines.Dequeue();
        }

        return true;
    }

    /// <summary>
    /// True when a trimmed line is PowerShell transcript boilerplate rather than configurator output:
    /// a row of asterisks, the transcript header/footer, or a known leading metadata key.
    /// </summary>
    public static bool IsTranscriptBoilerplate(string line)
    {
        var t = line.Trim();

        // A divider of three or more asterisks with nothing else on the line.
        if (t.Length >= 3 && t.All(c => c == '*'))
        {
            return true;
        }

        if (t.StartsWith("Windows PowerShell transcript", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("PowerShell transcript", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Transcript started", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Transcript stopped", StringComparison.OrdinalIgnoreCase) // Stop-Transcript footer
            || t.StartsWith("[MM-RESULT]", StringComparison.Ordinal)) // result marker: structured, future-safe
        {
            return true;
        }

        foreach (var key in TranscriptHeaderKeys)
        {
            // The match is ordinal and case-sensitive and needs the colon right after the key, so
            // "OS:" matches but "os:" and "OS :" do not.
            if (t.StartsWith(key + ":", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
