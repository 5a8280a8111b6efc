namespace AlveTro.Services
{
    /// <summary>The file a print-to-Excel export wrote and how many records went into it.</summary>
    public class PrintExportResult
    {
        public string FileName { get; set; } = string.Empty;

        public int RecordCount { get; set; }
    }
}
