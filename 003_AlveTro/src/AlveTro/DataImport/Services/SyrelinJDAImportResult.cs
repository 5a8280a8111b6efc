namespace AlveTro.DataImport.Services;

/// <summary>
/// Per-thread timing and record count for a Syrelin import.
/// </summary>
public class JDAThreadProcessingResult
{
    public int ThreadNumber { get; set; }
    public TimeSpan ElapsedTime { get; set; }
    public long Records { get; set; }
}

/// <summary>
/// Overall-result data for a Syrelin import.
/// </summary>
public class SyrelinJDAImportResult
{
    public SyrelinJDAImportResult(string filePath)
    {
        // Starts empty, never null, so callers can add per-thread results without a check.
        ThreadProcessingResults = new List<JDAThreadProcessingResult>();
        FilePath = filePath;
    }

    public List<JDAThreadProcessingResult> ThreadProcessingResults { get; set; }
    public string FilePath { get; }
    public long RecordsProcessed { get; set; }
    public long LinesRead { get; set; }
    public long LinesDropped { get; set; }
    public TimeSpan ElapsedTime { get; set; }

    /// <summary>
    /// Set only if the import failed.
    /// </summary>
    public Exception? Exception { get; set; }

    /// <summary>
    /// Success depends only on Exception; a run with every line dropped still reports success.
    /// </summary>
    public bool Success => Exception is null;
}
