// Compile-only stand-in for the DevExpress suite (DevExpress.XtraRichEdit), not DevExpress: only the names AlveTro's code uses.
// It parses no HTML: setting HtmlText throws NotSupportedException.
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    public class RichEditDocumentServer : IDisposable
    {
        public string HtmlText
        {
            get => throw new NotSupportedException("The DevExpress stand-in parses no HTML.");
            set => throw new NotSupportedException("The DevExpress stand-in parses no HTML.");
        }

        public Document Document { get; } = new Document();

        public void Dispose() { }
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public class DocumentPosition
    {
        readonly int position;
        internal DocumentPosition(int position) { this.position = position; }
        public int ToInt() => position;
    }

    public class DocumentRange
    {
        internal DocumentRange(DocumentPosition start, DocumentPosition end) { Start = start; End = end; }
        public DocumentPosition Start { get; }
        public DocumentPosition End { get; }
    }

    public class Paragraph
    {
        public DocumentRange Range { get; internal set; }
    }

    public class Hyperlink
    {
        public string NavigateUri { get; set; }
        public DocumentRange Range { get; internal set; }
    }

    public class CharacterProperties
    {
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
    }

    public class Document
    {
        public IReadOnlyList<Paragraph> Paragraphs { get; } = new List<Paragraph>();
        public IReadOnlyList<Hyperlink> Hyperlinks { get; } = new List<Hyperlink>();

        public DocumentPosition CreatePosition(int start) => new(start);
        public DocumentRange CreateRange(DocumentPosition start, int length) => new(start, new DocumentPosition(start.ToInt() + length));
        /// <summary>
        /// This stub always returns an empty string. DevExpress returns the text inside the range.
        /// </summary>
        public string GetText(DocumentRange range) => string.Empty;
        public CharacterProperties BeginUpdateCharacters(DocumentRange range) => new();
        public void EndUpdateCharacters(CharacterProperties properties) { }
    }
}
