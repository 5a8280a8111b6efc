/*
 * Finds known terms in narration text and turns them into speech markup. The constructor keeps the
 * first entry for each term, compared without case, and compiles all kept terms into one pattern.
 * Used, ToSsmlBody and SpokenHash scan text with that pattern and look each match up in the term
 * dictionary. With no entries there is no pattern, so Used returns nothing and the SSML body is
 * just the escaped text.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlveTro.Training.Speech;

public sealed class PronunciationList
{
    public const string FileName = "pronunciations.json";

    private readonly Dictionary<string, PronunciationEntry> _byTerm =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Regex? _pattern;

    public PronunciationList(IEnumerable<PronunciationEntry> entries)
    {
        var list = new List<PronunciationEntry>();
        foreach (var entry in entries)
        {
            // TryAdd fails on a duplicate term, so the first entry wins and later ones are left
            // out of Entries.
            if (_byTerm.TryAdd(entry.Term, entry))
            {
                list.Add(entry);
            }
        }

        Entries = list;

        if (list.Count == 0)
        {
            return;
        }

        // Longest terms first, so "MAR Hub Pro" wins over "MAR".
        var alternatives = list
            .Select(e => e.Term)
            .OrderByDescending(t => t.Length)
            .ThenBy(t => t, StringComparer.Ordinal)
            .Select(Regex.Escape);

        // The lookarounds reject a term inside a longer word or number, so "MAR" does not match in
        // "MARS". Escaping keeps characters such as "." in a term literal.
        _pattern = new Regex(
            "(?<![\\p{L}\\p{N}])(?:" + string.Join("|", alternatives) + ")(?![\\p{L}\\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public IReadOnlyList<PronunciationEntry> Entries { get; }

    public static PronunciationList Empty { get; } = new(Array.Empty<PronunciationEntry>());

    /// <summary>Load the pronunciations.json in the given folder; empty if absent.</summary>
    public static PronunciationList Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        // A missing file gives the shared empty list, while malformed JSON in an existing file
        // throws from Parse.
        return File.Exists(path) ? Parse(File.ReadAllText(path)) : Empty;
    }

    /// <summary>Parse <c>{ "entries": [ { "term": "MAR", "say": "em ay ar" } ] }</c>.</summary>
    public static PronunciationList Parse(string json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        var entries = new List<PronunciationEntry>();
        if (doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("entries", out var array)
            && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;

                var term = Text(item, "term");
                var say = Text(item, "say");
                // Only a JSON true turns spelling on; a string "true" does not.
                var spell = item.TryGetProperty("spell", out var s) && s.ValueKind == JsonValueKind.True;

                // An item needs a non-blank term and either spell or a non-blank say; when both
                // are given, spell wins and say is dropped.
                if (term.Length > 0 && (spell || say.Length > 0))
                {
                    entries.Add(new PronunciationEntry(term, spell ? null : say, spell));
                }
            }
        }

        return new PronunciationList(entries);
    }

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : string.Empty;

    /// <summary>The entries this text speaks using, in first-use order, each once.</summary>
    public IReadOnlyList<PronunciationEntry> Used(string text)
    {
        var used = new List<PronunciationEntry>();
        if (_pattern is null)
        {
            return used;
        }

        foreach (Match match in _pattern.Matches(text))
        {
            // Each entry is added once, in the order of its first match, and text the dictionary
            // cannot resolve is ignored.
            if (_byTerm.TryGetValue(match.Value, out var entry) && !used.Contains(entry))
            {
                used.Add(entry);
            }
        }

        return used;
    }

    /// <summary>
    /// SSML body for the text, keeping the matched text's own casing.
    /// </summary>
    public string ToSsmlBody(string text)
    {
        if (_pattern is null)
        {
            return Escape(text);
        }

        var sb = new StringBuilder(text.Length + 64);
        var cursor = 0;
        foreach (Match match in _pattern.Matches(text))
        {
            if (!_byTerm.TryGetValue(match.Value, out var entry))
            {
                continue;
            }

            // For "Open MAR now" with MAR said as "em ay ar", this yields "Open <sub alias="em ay
            // ar">MAR</sub> now"; a spelled entry uses say-as with characters instead.
            sb.Append(Escape(text[cursor..match.Index]));

            var spoken = Escape(match.Value);

            sb.Append(entry.Spell
                ? $"<say-as interpret-as=\"characters\">{spoken}</say-as>"
                : $"<sub alias=\"{Escape(entry.Say)}\">{spoken}</sub>");

            // The final append emits whatever follows the last substitution, or the whole text if
            // no match resolved.
            cursor = match.Index + match.Length;
        }

        sb.Append(Escape(text[cursor..]));
        return sb.ToString();
    }

    /// <summary>
    /// Hash of the text together with the pronunciations it uses, so a change
    /// to one of those pronunciations changes the hash.
    /// </summary>
    public string SpokenHash(string text)
    {
        var lines = Used(text)
            .Select(e => e.CanonicalLine)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(l => l, StringComparer.Ordinal)
            .ToList();

        // With no used entry only the text is hashed; otherwise the sorted canonical lines are
        // appended, as in "Open MAR\nMAR=em ay ar", so editing an unused entry leaves the hash
        // unchanged.
        var basis = lines.Count == 0 ? text : text + "\n" + string.Join("\n", lines);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(basis))).ToLowerInvariant();
    }

    private static string Escape(string? value) => System.Security.SecurityElement.Escape(value) ?? string.Empty;
}
