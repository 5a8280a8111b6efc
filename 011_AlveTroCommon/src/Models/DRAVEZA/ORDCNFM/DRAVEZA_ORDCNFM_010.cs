/*
 * Reads an order confirmation text file into one object holding an H01 header, a list of orders
 * built from H02 and OC1 lines, and a T01 trailer. LoadDocumentAsync fills it: it stores the path,
 * sends each line to a record class chosen by its first three characters, and keeps unknown lines
 * and per-line errors instead of stopping. The computed properties then compare the counted
 * records with the trailer total and derive a file name from the header's member number and
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using AlveTro.Helper;

namespace AlveTro.Common.Models.DRAVEZA.ORDCNFM;

public class DRAVEZA_ORDCNFM_010
{
    private readonly string SubDirectoryName = "ORDCNFM";
    private string initialFileName;
    /// <summary>
    /// Counts OC1 details plus one each for header and trailer; H02 and skipped lines are not
    /// counted. Example: H01, two H02, five OC1 and T01 give 5 + 1 + 1 = 7.
    /// </summary>
    public int RecordsLoaded => (Orders?.Sum(x => x.Details.Count) ?? 0) 
        + (Header != null ? 1 : 0) + (Trailer != null ? 1 : 0);
    public int ExpectedRecords => Trailer?.TotalRecords ?? 0;
    /// <summary>
    /// With no trailer ExpectedRecords is zero, so a file with no H01, OC1 or T01 records still
    /// counts as a success.
    /// </summary>
    public bool LoadSuccess => RecordsLoaded == ExpectedRecords;
    
    /// <summary>
    /// For example "001234" becomes "1234"; null when no header was read.
    /// </summary>
    public string MemberNumber => Header?.MemberNumber?.TrimStart('0')?.Trim();
    public string ProperFileName
    {
        // Yields ORDCNFM_<member>_<yyyyMMdd-HHmmss> with no extension once any order exists;
        // otherwise the stored full path.
        get
        {
            // Generate from date
            if (Orders != null && Orders.Count > 0 )
                return $"ORDCNFM_{MemberNumber}_{FileDate:yyyyMMdd-HHmmss}";
            
            // Fallback to original name if no orders
            return initialFileName;
        }
    }
    public DateTime FileDate
    {
        // Date and Time are value types, so the first branch runs whenever a header was parsed;
        // the creation-time fallback needs the file to still exist at the stored path.
        get
        {
            // First try Header data
            if (Header?.Date != null && Header?.Time != null)
                return Header.Date + Header.Time;
            
            // Fall back to file creation time
            if (!string.IsNullOrEmpty(initialFileName) && 
                File.Exists(initialFileName))
                return new FileInfo(initialFileName).CreationTime;
            
            // Ultimate fallback
            return new DateTime(2000, 1, 1);
        }
    }
    public bool HasProperName
    {
        // With no orders ProperFileName is the full path, which cannot equal the bare file name,
        // so the result is false; a name that carries an extension also fails the ordinal match.
        get
        {
            // 1. Check directory name
            var directory = Path.GetDirectoryName(initialFileName);
            if (directory == null || !directory.EndsWith(SubDirectoryName, StringComparison.OrdinalIgnoreCase))
                return false;

            // 2. Check filename matches exactly
            return Path.GetFileName(initialFileName).Equals(ProperFileName, StringComparison.Ordinal);
        }
    }
    /// <summary>
    /// Returns Failure for a missing file or an exception outside the per-line handling; bad lines
    /// land in ImportErrors and the result is still Success. A positive lineLimit stops reading
    /// after that many lines and measures progress by line count.
    /// </summary>
    public static async Task<Result<DRAVEZA_ORDCNFM_010>> LoadDocumentAsync(
        string filePath, Action<string> SetSplashScreenState, int lineLimit = 0)
    {
        var doc = new DRAVEZA_ORDCNFM_010();
        try
        {
            if (!File.Exists(filePath))
            {
                return Result<DRAVEZA_ORDCNFM_010>.Failure(new FileNotFoundException("File Not Found", filePath));
            }

            doc.initialFileName = filePath; // Store full path for later use

            doc.Orders = new List<DRAVEZA_ORDCNFM_Order>();

            // FileShare.Read lets other readers open the file meanwhile but refuses writers until
            // the reader is disposed.
            using (var reader = new StreamReader(new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,  // ← Explicit read sharing
                bufferSize: 4096, // ← Better I/O performance
                FileOptions.Asynchronous)))
            {
                long totalLength = lineLimit > 0 ? lineLimit : reader.BaseStream.Length;
                double lastReportedProgress = -1;
                string fileName = Path.GetFileName(filePath);
                DRAVEZA_ORDCNFM_Order order = null;
                int linesRead = 0;

                string line;
                while ((line = await reader.ReadLineAsync()) != null && (lineLimit == 0 || linesRead < lineLimit))
                {
                    linesRead++;
                    double progress = lineLimit > 0 ? (double)linesRead / lineLimit : (double)reader.BaseStream.Position / totalLength;
                    // Progress is reported at most once per 5-point rise, or at completion.
                    if (progress - lastReportedProgress >= 0.05 || progress == 1.0)
                    {
                        SetSplashScreenState?.Invoke($"Reading {fileName} {progress:P0}");
                        lastReportedProgress = progress;
                        await Task.Delay(1);
                    }
                    try
                    {
                        // A line shorter than three characters throws here and is recorded by the
                        // catch below.
                        var recordType = line.Substring(0, 3);
                        switch (recordType)
                        {
                            case "H02":
                                // Each H02 line starts a new order, and the OC1 lines after it go
                                // into that order.
                                order = new DRAVEZA_ORDCNFM_Order(line);
                                doc.Orders.Add(order);
                              break;

                            case "OC1":
                                var detail = new DRAVEZA_ORDCNFM_010_OC1(line);
                                // No H02 yet, so an order is made from H01 values and this
                                // detail's invoice number; if no H01 came first, doc.Header is
                                // null and the exception becomes an import error for this line.
                                if (order == null)
                                {
                                    order = new DRAVEZA_ORDCNFM_Order(doc.Header.MemberNumber, detail.BillingInvoiceNumber, doc.Header.Date, doc.Header.Time);
                                    doc.Orders.Add(order);
                                }
                                order.Details.Add(detail);
                                break;
                            case "H01":
                                doc.Header = new DRAVEZA_ORDCNFM_010_Header01(line);
                                break;
                            case "T01":
                                doc.Trailer = new DRAVEZA_ORDCNFM_010_Trailer(line);
                                break;
                            // SkippedLines is created on first use, so it stays null when every
                            // line matched.
                            default:
                                // Keep unknown record types
                                doc.SkippedLines ??= new List<string>();
                                doc.SkippedLines.Add(line);
                                continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from any record constructor are reported, stored, and followed by
                        // a two-second pause per failed line before the loop continues.
                        SetSplashScreenState?.Invoke("Failed to process line: " + line + ". Error: " + ex.Message);
                        doc.ImportErrors.Add("Failed to process line: " + line + ". Error: " + ex.Message);
                        await Task.Delay(2000);
                        // Continue processing other lines
                    }
                }
            }
            return Result<DRAVEZA_ORDCNFM_010>.Success(doc);
        }
        catch (Exception ex)
        {
            return Result<DRAVEZA_ORDCNFM_010>.Failure(ex);
        }
    }

    public DRAVEZA_ORDCNFM_010_Header01 Header { get; set; }
    public List<DRAVEZA_ORDCNFM_Order> Orders { get; set; }
    
    public DRAVEZA_ORDCNFM_010_Trailer Trailer { get; set; }

    public List<string> SkippedLines { get; set; }
    public int SkippedLineCount => SkippedLines?.Count ?? 0;

    public List<string> ImportErrors { get; set; } = new();
}
