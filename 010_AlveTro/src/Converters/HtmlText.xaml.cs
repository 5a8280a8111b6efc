using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using Hyperlink = System.Windows.Documents.Hyperlink;
using Paragraph = DevExpress.XtraRichEdit.API.Native.Paragraph;

namespace AlveTro.Converters;

/// <summary>
/// Attached dependency property that renders an HTML string into a <see cref="TextBlock"/> using
/// Run/Bold/Italic/Hyperlink inlines, so paragraphs are separated by line breaks and bold/italic/link
/// formatting appears in a WPF TextBlock via XtraRichEdit's HTML parser.
/// </summary>
/// <remarks>
/// <para>
/// DevExpress’s <see cref="RichEditDocumentServer.HtmlText"/> parses the HTML into a document model,
/// so no hand-written parser is needed. Paragraphs are separated with <see cref="LineBreak"/>.</para>
///
/// <para>
/// Rendering is driven by the document's character properties: each paragraph’s characters are walked,
/// consecutive characters that share formatting (bold, italic, link target) are grouped into a
/// single <see cref="Run"/> (wrapped in <see cref="Bold"/> / <see cref="Italic"/> / <see cref="Hyperlink"/>),
/// and carriage return, line feed and form feed characters are stripped.</para>
///
/// <para>
/// Hyperlink resolution uses a pre-built <see cref="Dictionary{TKey,TValue}"/> keyed by character index rather than
/// per-character document queries.
/// </para>
/// </remarks>
public static class HtmlText
{
    /// <summary>
    /// Shared, frozen blue foreground used for hyperlinks so each conversion doesn't allocate a new brush.
    /// </summary>
    private static readonly SolidColorBrush LinkBrush =
        CreateFrozenBrush(Color.FromRgb(0x15, 0x65, 0xC0));

    /// <summary>
    /// Attached property that holds an HTML string; when set on a <c>TextBlock</c>, its inlines are rebuilt from that markup,
    /// with paragraphs separated by <see cref="LineBreak" /> and bold/italic/links mapped to WPF <see cref="Bold" />, <see cref="Italic" />, and <see cref="Hyperlink" />.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            name: "Source",
            propertyType: typeof(string),
            ownerType: typeof(HtmlText),
            defaultMetadata: new PropertyMetadata(
                defaultValue: null,
                propertyChangedCallback: OnSourceChanged));

    /// <summary>
    /// Gets the HTML string assigned to <see cref="SourceProperty" /> on <paramref name="d" />.
    /// </summary>
    public static string GetSource(DependencyObject d) => (string)d.GetValue(SourceProperty);

    /// <summary>
    /// Sets the HTML string to show on <paramref name="d" />; the same value as the XAML <c>HtmlText.Source</c>.
    /// </summary>
    public static void SetSource(DependencyObject d, string value) => d.SetValue(SourceProperty, value);

    /// <summary>
    /// Clears and rebuilds the inlines from the new HTML when <paramref name="d" /> is a TextBlock. Non-HTML strings (no <c>&lt;tag&gt;</c> pattern) are inserted as a single <see cref="Run" /> unchanged; strings that look like HTML go through <see cref="RenderHtml" /> and, if that fails or yields nothing, fall back to stripping tags.
    /// </summary>
    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        tb.Inlines.Clear();

        var raw = e.NewValue as string ?? "";
        // Null becomes the empty string first, so null, empty and whitespace-only values all leave
        // the TextBlock with no inlines at all.
        if (string.IsNullOrWhiteSpace(raw))
            return;

        if (!LooksLikeHtml(raw))
        {
            // Plain text keeps its original whitespace and line breaks, unlike the stripped
            // fallback, which collapses them.
            tb.Inlines.Add(new Run(raw));
            return;
        }

        try
        {
            RenderHtml(raw, tb.Inlines);
        }
        catch
        {
            // Drops inlines a partial render may have added before throwing, so the count check
            // below sees zero and the stripped-text fallback is used instead of half-built output.
            tb.Inlines.Clear();
        }

        // Reached both after a throw and after a successful parse whose paragraphs all stripped to
        // empty text; either way the TextBlock never stays blank for non-blank markup.
        if (tb.Inlines.Count == 0)
            tb.Inlines.Add(new Run(StripToText(raw)));
    }

    /// <summary>
    /// Cheap gate so plain strings skip the (comparatively heavy) XtraRichEdit server + document parse.
    /// Anything without an angle-bracket tag is rendered as a single text run directly.
    /// </summary>
    private static bool LooksLikeHtml(string s) => Regex.IsMatch(s, @"<[a-zA-Z/][^>]*>");

    /// <summary>
    /// Parses <paramref name="html" /> using XtraRichEdit, then adds one inline per group of identical
    /// formatting (with optional bold / italic / link nesting) for each paragraph, and puts a <see cref="LineBreak" />
    /// between non-empty paragraphs.
    /// </summary>
    private static void RenderHtml(string html, InlineCollection output)
    {
        // The server is disposed at the end of this method; the inlines built from it hold only
        // copied strings and URIs, not document ranges.
        using var server = new RichEditDocumentServer();

        server.HtmlText = html;
        Document doc = server.Document;

        // Pre-compute hyperlink URLs keyed by character index up front so the per-character path
        // is a Dictionary lookup.
        Dictionary<int, string> linkMap = BuildLinkMap(doc);

        foreach (Paragraph paragraph in doc.Paragraphs)
        {
            List<Inline> line = RenderParagraph(doc, paragraph, linkMap);
            if (line.Count == 0) continue;
            // The break is added before a paragraph only once output already has content, so empty
            // paragraphs never produce stacked breaks; for three paragraphs with the middle one
            // empty, the output is text, LineBreak, text.
            if (output.Count > 0) output.Add(new LineBreak());
            foreach (var inline in line) output.Add(inline);
        }

        // Edge line breaks would otherwise produce extra lines at the top/bottom of the TextBlock.
        TrimEdgeBreaks(output);
    }

    /// <summary>
    /// Render one paragraph [<paramref name="paragraph"/>] from [<paramref name="document"/>] into a list of
    /// WPF inlines that carry its <b>bold</b>, <i>italic</i>, and hyperlinks.
    /// </summary>
    /// <remarks>
    /// Consecutive characters with an equal <see cref="FormatKey"/> are grouped; each group's text is read once,
    /// stripped of carriage return, line feed and form feed characters, and turned into one inline if anything is left.
    /// </remarks>
    private static List<Inline> RenderParagraph(
        Document document,
        Paragraph paragraph,
        Dictionary<int, string> linkMap)
    {
        var inlines = new List<Inline>();

        int paragraphStart = paragraph.Range.Start.ToInt();
        int paragraphEnd = paragraph.Range.End.ToInt();

        int i = paragraphStart;
        // The end position is treated as exclusive, so a paragraph of length zero yields no
        // inlines.
        while (i < paragraphEnd)
        {
            // Each character costs one formatting query here plus one more while extending the
            // group, so a paragraph of n characters does about 2n range queries.
            FormatKey key = GetFormatKey(document, i, linkMap);
            int groupEnd = i + 1;
            while (groupEnd < paragraphEnd &&
                   GetFormatKey(document, groupEnd, linkMap).Equals(key))
                groupEnd++;

            DocumentRange range = document.CreateRange(
                document.CreatePosition(i),
                length: groupEnd - i);
            string text = document.GetText(range);
            // These control characters mark paragraph, line and page boundaries in the document
            // model; line breaks between paragraphs come only from the LineBreak inserted by the
            // caller.
            text = text
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace("\f", "");

            // A group consisting only of stripped control characters adds nothing, which is how a
            // trailing paragraph mark is dropped.
            if (text.Length > 0)
                inlines.Add(BuildInline(text, key));

            i = groupEnd;
        }

        return inlines;
    }

    /// <summary>
    /// Builds a <see cref="FormatKey"/> for the character at <paramref name="pos"/> by reading bold/italic
    /// off a one-character range and consulting the pre-built hyperlink map for a URL at that offset.
    /// </summary>
    private static FormatKey GetFormatKey(Document document, int pos, Dictionary<int, string> linkMap)
    {
        DocumentRange range = document.CreateRange(
            document.CreatePosition(pos),
            length: 1);

        CharacterProperties cp = document.BeginUpdateCharacters(range);
        // A null value means mixed or unset formatting; it is treated as not bold or not italic.
        bool bold = cp.Bold ?? false;
        bool italic = cp.Italic ?? false;
        // Every BeginUpdateCharacters needs a matching EndUpdateCharacters, even though nothing is
        // changed here.
        document.EndUpdateCharacters(cp);

        linkMap.TryGetValue(pos, out string? uri);
        return new FormatKey(bold, italic, uri);
    }

    /// <summary>
    /// Wraps <paramref name="text"/> in nested <see cref="Bold"/>, <see cref="Italic"/>, and <see cref="Hyperlink"/>
    /// wrappers per [<paramref name="key"/>] and returns the outermost node. When the key's URI
    /// parses as an absolute <see cref="Uri"/>, the returned node is the <see cref="Hyperlink"/> (with
    /// <see cref="Hyperlink.RequestNavigate"/> wired to <see cref="OnRequestNavigate"/>); otherwise it is the
    /// outermost <see cref="Bold"/>/<see cref="Italic"/>/<see cref="Run"/> node.
    /// </summary>
    private static Inline BuildInline(string text, FormatKey key)
    {
        Inline inline = new Run(text);
        if (key.Bold)
            inline = new Bold(inline);
        if (key.Italic)
            inline = new Italic(inline);

        // A relative or malformed link target fails the absolute-URI parse, so the text still
        // renders with its bold or italic but without a link.
        if (key.Uri is not null && Uri.TryCreate(key.Uri, UriKind.Absolute, out Uri? uri))
        {
            var link = new Hyperlink(inline) { NavigateUri = uri };
            link.Foreground = LinkBrush;
            // The handler is static, so the shared subscription does not keep any TextBlock alive.
            link.RequestNavigate += OnRequestNavigate;
            inline = link;
        }

        return inline;
    }

    /// <summary>
    /// Maps every character offset covered by a hyperlink in <paramref name="document"/> to that hyperlink's navigate URI.
    /// Null or empty URIs are skipped, so <see cref="Dictionary{TKey,TValue}.TryGetValue" /> misses for unlinked offsets.
    /// Any failure while reading hyperlinks leaves the map as built so far.
    /// </summary>
    private static Dictionary<int, string> BuildLinkMap(Document document)
    {
        var map = new Dictionary<int, string>();
        try
        {
            foreach (var link in document.Hyperlinks)
            {
                string? url = link.NavigateUri;
                if (string.IsNullOrEmpty(url)) continue;

                int st = link.Range.Start.ToInt();
                int en = link.Range.End.ToInt();
                // The range end is exclusive; a link over offsets 10 to 14 maps keys 10, 11, 12
                // and 13. If two links overlap, the later one wins.
                for (int ii = st; ii < en; ii++)
                    map[ii] = url!;
            }
        }
        catch
        {
        }

        return map;
    }

    private static void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled before validation so WPF does no navigation of its own for any link,
        // including rejected ones.
        e.Handled = true;
        // Only http and https targets are opened through the shell; other schemes are ignored on
        // click.
        if (e.Uri is null || !IsWebUri(e.Uri))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch
        {
            // Swallow; a click on a malformed link should not crash the WPF thread.
        }
    }

    private static bool IsWebUri(Uri uri) =>
        uri.IsAbsoluteUri &&
        (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Removes every trailing and then every leading <see cref="LineBreak"/> from <paramref name="output"/>
    /// so no visible gaps appear at the TextBlock’s top/bottom.
    /// </summary>
    private static void TrimEdgeBreaks(InlineCollection output)
    {
        while (output.LastInline is LineBreak lb2) output.Remove(lb2);
        while (output.FirstInline is LineBreak lb1) output.Remove(lb1);
    }

    /// <summary>
    /// Last-resort fallback: replaces angle-bracket tags with spaces via a blanket regex, collapses whitespace, and
    /// trims ends, so the displayed result is readable plain text.
    /// </summary>
    private static string StripToText(string html)
    {
        // Tags become spaces rather than being removed, so "a<br>b" reads "a b" instead of "ab"
        // once whitespace is collapsed.
        string noTags = Regex.Replace(html, "<[^>]+>", " ");
        return Regex.Replace(noTags, @"\s+", " ").Trim();
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is immutable and can be shared across every Hyperlink and thread without
        // copying.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Formatting key derived from <see cref="CharacterProperties"/> and the link map at one offset;
    /// record equality gives value semantics so grouping code can just compare keys.
    /// </summary>
    private readonly record struct FormatKey(bool Bold, bool Italic, string? Uri);
}
