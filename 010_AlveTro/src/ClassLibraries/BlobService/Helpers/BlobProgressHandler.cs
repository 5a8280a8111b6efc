/*
 * Turns byte counts reported during a blob transfer into throttled progress events that carry the
 * start time, the local file's length and an upload or download description. The file length is
 * read once from the local path when the handler is built, so that file must exist at that point.
 * A stopwatch shared by Report and Dispose limits events to one per second.
 */
using System.Diagnostics;
using AlveTro.ClassLibraries.BlobService.Models;
using AlveTro.Common.Enums;

namespace AlveTro.ClassLibraries.BlobService.Helpers;
public class BlobProgressHandler : IProgress<long>, IDisposable
{
    private readonly BlobTransferDirectionType blobTransferDirection;

    private readonly long fileLength;

    private readonly DateTime start = DateTime.Now;

    private Stopwatch? reportWatch = new();

    public BlobProgressHandler(string localFilePath, BlobTransferDirectionType blobTransferDirection)
    {
        var fileInfo = new FileInfo(localFilePath);
        fileLength = fileInfo.Length;

        this.blobTransferDirection = blobTransferDirection;
    }

    public event EventHandler<BlobTransferProgressEventArgs>? OnBlobTransferProgressEvent;

    public TimeSpan ElapsedTime => DateTime.Now.Subtract(start);

    public long FileLength => fileLength;

    public void Dispose()
    {
        if (reportWatch!.IsRunning)
        {
            reportWatch.Stop();
        }

        reportWatch = null;
    }

    public void Report(long bytesTransfered)
    {
        if (fileLength <= 0)
        {
            return;
        }

        // The first call always reports because the stopwatch has not started yet. Later calls
        // that arrive less than 1000 ms after the last event are dropped, so a final count that
        // falls inside that window raises no event.
        if (reportWatch!.IsRunning && reportWatch.ElapsedMilliseconds < 1000)
        {
            return;
        }

        string progress = blobTransferDirection == BlobTransferDirectionType.Upload
            ? $"{bytesTransfered} bytes uploaded"
            : $"{bytesTransfered} bytes downloaded";
        OnBlobTransferProgressEvent?.Invoke(this, new BlobTransferProgressEventArgs(start, fileLength, bytesTransfered, progress));

        reportWatch.Reset();
        if (!reportWatch.IsRunning)
        {
            reportWatch.Start();
        }
    }
}
