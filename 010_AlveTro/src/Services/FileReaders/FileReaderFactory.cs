using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Models.FileImport;
using AlveTro.DataImport.Services;

namespace AlveTro.Services.FileReaders;

/// <summary>
/// Creates file readers based on the requested file reader type.
/// </summary>
public class FileReaderFactory : IFileReaderFactory
{
    private readonly ExcelFileReader _excelReader;
    private readonly DelimitedFileReader _delimitedReader;

    /// <summary>
    /// Initialises a new <see cref="FileReaderFactory"/> with its required
    /// file readers.
    /// </summary>
    /// <param name="excelReader">File reader for Excel (.xlsx) files.</param>
    /// <param name="delimitedReader">File reader for CSV / delimited text files.</param>
    public FileReaderFactory(ExcelFileReader excelReader, DelimitedFileReader delimitedReader)
    {
        _excelReader = excelReader;
        _delimitedReader = delimitedReader;
    }

    /// <summary>
    /// Get the reader that handle the specified file format.
    /// </summary>
    /// <param name="readerType">The type of file reader to return. Must be a supported value of the FileReaderType enumeration.</param>
    /// <returns>An instance of the file reader corresponding to the specified type.</returns>
    /// <exception cref="NotSupportedException">Thrown if the specified readerType is not supported by the factory.</exception>
    public IFileReader GetReader(FileReaderType readerType)
    {
        // The same reader instances are returned on every call, so each reader is shared by all
        // callers of the factory.
        return readerType switch
        {
            FileReaderType.Excel => _excelReader,
            FileReaderType.Delimited => _delimitedReader,
            _ => throw new NotSupportedException($"File reader type '{readerType}' is not supported.")
        };
    }
}
