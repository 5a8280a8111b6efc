namespace AlveTro.DataImport.Models.FileImport;

/// <summary>
/// Resolves which <see cref="Abstractions.IFileReader"/> is used for a file-import definition.
/// </summary>
public enum FileReaderType
{
    /// <summary>
    /// Excel is read as a workbook; Delimited as separated text.
    /// </summary>
    Excel,
    Delimited
}
