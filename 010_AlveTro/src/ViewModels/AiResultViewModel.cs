using System.Diagnostics;
using System.IO;
using System.Text;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Controls;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Represents the view model for displaying AI-generated results, including methods to open results in a web
    /// browser.
    /// </summary>
    /// <remarks>Use this view model to present AI-generated content within your application. It supports
    /// exporting results to an HTML file and opening them in the default browser, which can be useful for sharing or
    /// viewing AI outputs outside the app.</remarks>
    [POCOViewModel]
    public class AiResultViewModel
    {
        /// <summary>
        /// The HTML is rebuilt every time ResultText changes, so HtmlContent always reflects the
        /// latest text.
        /// </summary>
        protected void OnResultTextChanged() => HtmlContent = MarkdownToHtml.ToDocument(ResultText);

        public virtual string Title { get; set; } = "AI Analysis";
        public virtual string ResultText { get; set; } = string.Empty;
        public virtual string HtmlContent { get; set; } = string.Empty;

        [Command]
        public void OpenInBrowser()
        {
            try
            {
                var dir = Path.Combine(Path.GetTempPath(), "AlveTro");
                Directory.CreateDirectory(dir);
                // Characters that are invalid in a file name become underscores. A title made only
                // of such characters falls back to a default name. The same title overwrites the
                // same temp file.
                var safe = string.Join("_", Title.Split(Path.GetInvalidFileNameChars()));
                if (string.IsNullOrWhiteSpace(safe)) safe = "AI Review";
                var path = Path.Combine(dir, safe + ".html");
                File.WriteAllText(path, HtmlContent, Encoding.UTF8);
                // Shell execute opens the file with whatever program is registered for .html. Any
                // failure in writing or launching is swallowed, so the command fails silently.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
