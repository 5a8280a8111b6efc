/*
 * Carries one file import's inputs and outcome (source files, map file, first row, target table,
 * part file, processing service and bulk result) as the item that FileProcessingQueue queues and
 * passes to its events.
 */
using AlveTro.DataImport.Models;
using AlveTro.Services;
using System.Collections.Generic;

namespace AlveTro.Workers
{
  public class ImportFileDetail
  {
    public int BCPFirstRow { get; set; }

    public string BcpImportFile { get; set; }

    /// <summary>
    /// Starts as an empty list, never null, so callers can add to it directly.
    /// </summary>
    public List<string> BcpImportFiles { get; set; } = new List<string>();

    public string BcpMapFileName { get; set; }

    public BulkImportProcessingResult BulkImportResult { get; set; }

    public ImportFileProcessingDetailService ImportFileProcessingDetail { get; set; }

    public string InsertTargetTableName { get; set; }

    public string PartFile { get; set; }
  }
}
