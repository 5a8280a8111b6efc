/*
 * Result types for importing one mailbox file. The file-level record holds the original path, the
 * file type, an optional load result and one entry per processed order.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models.DRAVEZA
{
    public class DRAVEZAMailboxFileImportResult
    {
        public DRAVEZAMailboxFileImportResult(string originalFile, DRAVEZAMailboxFileType draveZaMailboxFileType)
        {
            OriginalFile = originalFile;
            DRAVEZAMailboxFileType = draveZaMailboxFileType;
        }

        public string OriginalFile { get; }
        public string? MemberNumberFileName { get; set; }
        public DRAVEZAMailboxFileType DRAVEZAMailboxFileType { get; }
        public DRAVEZAMailboxFileLoadResult? DRAVEZAMailboxFileLoadResult { get; set; }

        /// <summary>
        /// Starts empty so callers can add entries without a null check.
        /// </summary>
        public List<DIBORDCNFMOrderProcessingResult> OrdersProcessed { get; set; } = [];
    }

    /// <summary>
    /// The order properties read through the captured dborder on every access, so they show that
    /// object's current values, while LineCount is fixed at construction.
    /// </summary>
    public class DIBORDCNFMOrderProcessingResult(AlveTro.Common.Models.DapperModels.DRAVEZAMailBox_ORDCNFM dborder, int lineCount)
    {
        public int OrderID => dborder.OrderID;
        public DateTime OrderDate => dborder.OrderDate;
        public string BillingInvoiceNumber => dborder.BillingInvoiceNumber;
        public decimal TotalAmount => dborder.TotalAmount;
        public int LineCount { get; } = lineCount;
    }

    public class DRAVEZAMailboxFileLoadResult(string fileName)
    {
        public string FileName { get; } = fileName;
        public string? MemberNumber { get; set; }
        public string? ProperFileName { get; set; }
        public DateTime FileDate { get; set; }
        public Exception? Exception { get; set; }
        public int RecordsImported { get; set; }
        /// <summary>
        /// Starts false and is not linked to the fields above, so whatever fills this result must
        /// set it explicitly.
        /// </summary>
        public bool Success { get; set; } = false;
    }
}
