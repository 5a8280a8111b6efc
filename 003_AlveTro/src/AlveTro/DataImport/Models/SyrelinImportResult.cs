/*
 * Holds an import's success flag, processed record count and any exception.
 */
using System;

namespace AlveTro.DataImport.Models;

public class SyrelinImportResult
{
    public bool Success { get; set; }

    public long RecordsProcessed { get; set; }

    public Exception Exception { get; set; }
}
