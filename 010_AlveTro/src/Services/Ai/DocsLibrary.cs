using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AlveTro.Services.Ai;

// One record per shipped documentation page, as published in the manifest.
// Everything Claude's per-turn docs working set needs is in here — loaded once,
// searched locally.
public sealed class DocIndexEntry
{
    // Stable slug; also the page identity in documentation links.
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("subcategory")]
    public string? Subcategory { get; set; }

    // Who the page is for: 'user', 'developer', or both.
    [JsonPropertyName("audience")]
    public List<string> Audience { get; set; } = new();

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    // Claude-readable retrieval cues.
    [JsonPropertyName("search_keywords")]
    public List<string> SearchKeywords { get; set; } = new();

    // Section headings extracted from the markdown at build time. Lets search
    // show where on a page the match lives without reading the whole page.
    [JsonPropertyName("headings")]
    public List<string> Headings { get; set; } = new();

    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>A short excerpt of the page body, weighed lightly by topic search.</summary>
    [JsonPropertyName("body_excerpt")]
    public string? BodyExcerpt { get; set; }

    /// <summary>
    /// True when the page's audience includes users.
    /// </summary>
    public bool IsForUsers => Audience.Any(a => string.Equals(a, "user", StringComparison.OrdinalIgnoreCase));
}

/// <summary>One ranked search hit.</summary>
public sealed record DocSearchHit(DocIndexEntry Entry, int Score);

/// <summary>
/// The embedded documentation the AI's per-turn docs working set is built from,
/// and the retrieval service the AI tools call. The manifest and markdown pages
/// are embedded resources, so doc reads stay off the database.
/// </summary>
public sealed class DocsLibrary
{
    /// <summary>Where a citation link lands: {DocsBaseUrl}{entry.Id}.</summary>
    public const string DocsBaseUrl = "https://www.pricing-docs.example/documents/";

    // EmbeddedResource name prefix of the shipped documentation.
    public const string ResourcePrefix = "AlveTro.Docs/";

    private const string SupportRegionStart = "<!-- #region support -->";
    private const string SupportRegionEnd = "<!-- #endregion support -->";

    private readonly IReadOnlyList<DocIndexEntry> entries;
    private readonly Func<string, string?> readMarkdown;

    public DocsLibrary(IReadOnlyList<DocIndexEntry> entries, Func<string, string?> readMarkdown)
    {
        this.entries = entries;
        this.readMarkdown = readMarkdown;
    }

    public IReadOnlyList<DocIndexEntry> Entries => entries;

    /// <summary>
    /// Load the documentation from the embedded resources: index.json is the
    /// manifest's entries array, read by <see cref="ParseIndex"/>.
    /// </summary>
    public static DocsLibrary LoadEmbedded()
    {
        var assembly = typeof(DocsLibrary).Assembly;
        var names = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            .ToDictionary(
                n => n.Replace('\\', '/'), // the locked prefix is slash-separated
                n => n,
                StringComparer.OrdinalIgnoreCase
            );

        string? Read(string relativePath)
        {
            // Returns null for any path not embedded under the prefix, which callers treat as a
            // missing page.
            if (!names.TryGetValue(ResourcePrefix + relativePath.Replace('\\', '/'), out var name))
            {
                return null;
            }
            return ReadResource(assembly, name);
        }

        var json = Read("index.json");
        // A missing or blank manifest yields an empty library instead of throwing, so search
        // returns no hits.
        IReadOnlyList<DocIndexEntry> index = string.IsNullOrWhiteSpace(json)
            ? Array.Empty<DocIndexEntry>()
            : ParseIndex(json);
        return new DocsLibrary(index, Read);
    }

    /// <summary>Parse the manifest's entries array (the published shape presented as-is).</summary>
    public static IReadOnlyList<DocIndexEntry> ParseIndex(string json) =>
        JsonSerializer.Deserialize<List<DocIndexEntry>>(json) ?? new();

    /// <summary>The page URL for a topic, as returned on every hit and work section.</summary>
    public static string UrlFor(string id) => DocsBaseUrl + id;

    /// <summary>
    /// Ranked topic search over title, tags, search_keywords, section headings,
    /// category and the body excerpt. Title, tag, and keyword matches outweigh a body
    /// mention.
    /// </summary>
    public IReadOnlyList<DocSearchHit> Search(string query, int top = 6)
    {
        var terms = Terms(query);
        if (terms.Count == 0)
        {
            return Array.Empty<DocSearchHit>();
        }

        // The whole query as one sequence, for phrase matches: "sharm el sheikh"
        // must outrank a page that merely contains sharm and sheikh somewhere.
        var normalizedQuery = " " + string.Join(' ', terms) + " ";

        return entries
            .Where(e => e.IsForUsers)
            .Select(e =>
            {
                var score = Score(e, terms, normalizedQuery);
                return new DocSearchHit(e, score);
            })
            .Where(h => h.Score > 0)
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Entry.Title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, top))
            .ToList();
    }

    /// <summary>
    /// Resolve a slug: the id itself, a full documentation URL, a catalog-prefixed
    /// id, or a ".md" path, in any capitalization.
    /// </summary>
    public DocIndexEntry? Find(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return null;
        }
        var key = slug.Trim();
        // The base URL is stripped before slashes are normalized, so a full citation link resolves
        // to its id.
        if (key.StartsWith(DocsBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            key = key[DocsBaseUrl.Length..];
        }
        key = key.Replace('\\', '/').Trim('/');
        // A pasted URL may carry a fragment or query; the id is the path part only.
        var cut = key.IndexOfAny(new[] { '#', '?' });
        if (cut >= 0)
        {
            key = key[..cut];
        }
        // Tolerate ".md"-suffixed page paths and catalog prefixes.
        if (key.StartsWith("alvetro/", StringComparison.OrdinalIgnoreCase))
        {
            key = key["alvetro/".Length..];
        }
        if (key.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the three characters of ".md".
            key = key[..^3];
        }
        return entries.FirstOrDefault(e =>
            e.IsForUsers && string.Equals(e.Id, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Claude-readable page content: the shipped markdown, cleaned by
    /// <see cref="CleanMarkdown"/>. Capped so one page can't crowd out the rest
    /// of a turn.
    /// </summary>
    public string? ReadMarkdown(DocIndexEntry entry, int maxChars = 12000)
    {
        var raw = readMarkdown(entry.Path);
        if (raw == null)
        {
            return null;
        }
        var text = CleanMarkdown(raw);
        if (text.Length > maxChars)
        {
            // Truncation counts characters of the cleaned text; the appended link note makes the
            // result slightly longer than maxChars.
            text = text[..maxChars] + "\n\n[Truncated. The full page is at " + UrlFor(entry.Id) + "]";
        }
        return text;
    }

    /// <summary>
    /// Strip the display-layer markup the markdown carries: YAML frontmatter,
    /// the support regions, and markdown image embeds (Claude can't see them).
    /// Markdown image syntax only — HTML <c>&lt;img&gt;</c> is content and stays.
    /// Runs of blank lines collapse to one.
    /// </summary>
    public static string CleanMarkdown(string raw) =>
        Regex.Replace(
            Regex.Replace(
                StripSupportRegions(StripFrontmatter(raw.Replace("\r\n", "\n"))),
                @"!\[[^\]]*\]\([^)]*\)(\{[^}]*\})?",
                string.Empty
            ),
            @"\n{3,}",
            "\n\n"
        ).Trim();

    /// <summary>Drop leading ---/--- YAML frontmatter, the page's metadata block.</summary>
    public static string StripFrontmatter(string text)
    {
        if (!text.StartsWith("---"))
        {
            return text;
        }
        // The search starts at 3 so the opening dashes are not taken as the closing marker.
        var end = text.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (end < 0)
        {
            return text;
        }
        var lineEnd = text.IndexOf('\n', end + 4);
        // A closing marker on the last line with no newline after it leaves the page empty.
        return lineEnd < 0 ? string.Empty : text[(lineEnd + 1)..];
    }

    /// <summary>Remove every support region span, from its start marker through its end marker.</summary>
    public static string StripSupportRegions(string text)
    {
        var sb = new System.Text.StringBuilder();
        var index = 0;
        while (true)
        {
            var open = text.IndexOf(SupportRegionStart, index, StringComparison.Ordinal);
            if (open < 0)
            {
                sb.Append(text, index, text.Length - index);
                break;
            }
            sb.Append(text, index, open - index);
            // The search for the end marker starts at the opening marker, so nested starts are not
            // paired; the first end after an open closes it.
            var close = text.IndexOf(SupportRegionEnd, open, StringComparison.Ordinal);
            if (close < 0)
            {
                break; // unbalanced region: drop the tail
            }
            index = close + SupportRegionEnd.Length;
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- scoring

    // Words that carry no retrieval signal ("how" and "do" would otherwise let
    // any doc match any question).
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "can", "do", "does", "for", "from", "how",
        "i", "in", "is", "it", "my", "of", "on", "or", "the", "to", "what",
        "when", "where", "why", "with", "you", "your", "me", "we", "this", "that",
    };

    internal static IReadOnlyList<string> Terms(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }
        // Splits on every run of non-letter, non-digit characters; one-character pieces and stop
        // words are dropped, and duplicates are removed so a repeated word cannot score twice.
        return Regex.Split(query.ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Where(t => t.Length > 1 && !StopWords.Contains(t))
            .Distinct()
            .ToList();
    }

    private static int Score(DocIndexEntry e, IReadOnlyList<string> terms, string normalizedQuery)
    {
        var score = 0;
        foreach (var term in terms)
        {
            // Weights per term: title 10, tag 6, keyword 6, heading 3, category or subcategory 2,
            // excerpt 1. A term in the title and one tag scores 16.
            if (Contains(e.Title, term)) { score += 10; }
            if (e.Tags.Any(t => Contains(t, term))) { score += 6; }
            if (e.SearchKeywords.Any(k => Contains(k, term))) { score += 6; }
            if (e.Headings.Any(h => Contains(h, term))) { score += 3; }
            if (Contains(e.Category, term) || Contains(e.Subcategory, term)) { score += 2; }
            if (Contains(e.BodyExcerpt, term)) { score += 1; }
        }
        // The phrase bonus applies only to pages that already matched a term, so a page cannot
        // rank through phrases alone.
        if (score == 0)
        {
            return 0;
        }
        // A keyword or tag that is itself a phrase ("sharm el sheikh") found as a whole phrase.
        foreach (var keyword in e.Tags.Concat(e.SearchKeywords))
        {
            var keywordTerms = Terms(keyword);
            // Single-term keywords are skipped because per-term scoring already counted them; each
            // multi-term keyword found whole in the query adds 8.
            if (keywordTerms.Count > 1
                && normalizedQuery.Contains(" " + string.Join(' ', keywordTerms) + " ", StringComparison.Ordinal))
            {
                score += 8;
            }
        }
        return score;
    }

    /// <summary>
    /// Substring match, so "price" also matches "pricing"; a null field never matches.
    /// </summary>
    private static bool Contains(string? haystack, string term) =>
        haystack != null && haystack.Contains(term, StringComparison.OrdinalIgnoreCase);

    private static string? ReadResource(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream == null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
