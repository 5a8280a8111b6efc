/*
 * Holds a snapshot of one blob transfer step. The constructor values seed settable properties, and
 * the status text is rebuilt from them on every read.
 */
namespace AlveTro.Common.Services
{
    using System;
    using System.IO;

    public class ProgressReport(string fileName, long bytesTransferred, long total, BlobTransferActionType blobTransferActionType, Exception? exception = null)
    {
        public BlobTransferActionType BlobTransferActionType { get; set; } = blobTransferActionType;
        public long BytesTransferred { get; set; } = bytesTransferred;

        /// <summary>
        /// Only the file name part is kept, so "C:\in\a.csv" is shown as "a.csv".
        /// </summary>
        public string FileName { get; set; } = Path.GetFileName(fileName);

        public double PercentComplete
        {
            get
            {
                // A zero or negative total reports 0 instead of dividing by it.
                if (TotalBytes <= 0)
                {
                    return 0;
                }

                // This is a fraction, not a percentage. For example, 512 of 1024 gives 0.5, which
                // the P0 format below shows as 50 %.
                return (double)BytesTransferred / (double)TotalBytes;
            }
        }

        public string StatusMessage
        {
            get
            {
                string s = BlobTransferActionType switch
                {
                    BlobTransferActionType.Uploading => $"Uploading {FileName} {PercentComplete:P0} Complete",
                    BlobTransferActionType.Downloading => $"Downloading {FileName} {PercentComplete:P0} Complete",
                    BlobTransferActionType.Completed => "Transfer Completed",
                    _ => string.Empty,
                };

                return s;
            }
        }

        public long TotalBytes { get; set; } = total;
        public Exception? Exception { get; set; } = exception;
    }
}
