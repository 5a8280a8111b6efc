using AlveTro.DataImport.Models.FileImport;

namespace AlveTro.DataImport.Abstractions;

/// <summary>
/// Abstraction over IFileReader creation.
/// </summary>
public interface IFileReaderFactory
{
    /// <summary>
    /// Picks the reader for an Excel or delimited file.
    /// </summary>
    IFileReader GetReader(FileReaderType readerType);
}
