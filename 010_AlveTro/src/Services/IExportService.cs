namespace AlveTro.Services
{
    /// <summary>
    /// Exports the bound view to a file, or shows a print preview.
    /// </summary>
    public interface IExportService
    {
        void ExportTo(ExportType fileType, string fileName);
        void ShowPreview();
    }

    /// <summary>
    /// These numbers must be set to the corresponding enum constant indexes
    /// in the DevExpress.Xpf.Core.ExportType enum type.
    /// </summary>
    public enum ExportType
    {
        /// <summary>
        /// Starts at 4 so the numbering lines up with DevExpress ExportType: XLS is 5, XLSX is 6
        /// and so on up to XPS, which is 14. Inserting or reordering a member shifts every value
        /// after it.
        /// </summary>
        PDF = 4,
        XLS,
        XLSX,
        DOC,
        DOCX,
        MHT,
        HTML,
        CSV,
        RTF,
        TXT,
        XPS
    }
}
