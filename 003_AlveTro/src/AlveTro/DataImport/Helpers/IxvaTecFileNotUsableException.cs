namespace AlveTro.DataImport.Helpers;

/// <summary>
/// Raised when a IxvaTec.RS cannot be used, carrying the file it concerns.
/// </summary>
public sealed class IxvaTecFileNotUsableException : Exception
{
    public IxvaTecFileNotUsableException(string message, string filePath)
        : base(message)
    {
        // The path is kept apart from the message, so callers can act on the file without parsing
        // text.
        FilePath = filePath;
    }

    public string FilePath { get; }
}
