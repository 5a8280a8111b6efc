namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// One file of a documentation bundle (usually markdown).
    /// </summary>
    public class DocumentationFileDTO
    {
        /// <summary>
        /// File name within the bundle (e.g., "GettingStarted.md")
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Path of the file within the bundle, '/'-separated (e.g., "getting-started/main-window.md");
        /// the documentation folder is laid out by it.
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// Text content of the file
        /// </summary>
        public string? Content { get; set; }
    }
}
