/*
 * Snapshot of transfer progress in which elapsed time is fixed at construction from the given
 * start time, while percent complete and remaining time are computed from the stored byte counts
 * each time they are read.
 */
using AlveTro.ClassLibraries.BlobService.Helpers;

namespace AlveTro.ClassLibraries.BlobService.Models;
public class BlobTransferProgressEventArgs
{
    private readonly long downloadedBytes;

    private readonly long fileLength;

    private TimeSpan elapsed;

    public BlobTransferProgressEventArgs(DateTime startTime,
        long fileLength, long downloadedBytes, string eventDescription)
    {
        this.fileLength = fileLength;
        this.downloadedBytes = downloadedBytes;
        EventDescription = eventDescription;
        elapsed = DateTime.Now - startTime;
    }

    public string ElapsedText => elapsed.TimeSpanText();

    public string EventDescription { get; }

    public double PercentComplete
    {
        get
        {
            if (fileLength > 0)
            {
                // Returns a fraction from 0 to 1, not a percentage; for example, 250 of 1000 bytes
                // gives 0.25.
                return Convert.ToDouble(downloadedBytes) / Convert.ToDouble(fileLength);
            }

            return 0;
        }
    }

    public string TimeRemaining
    {
        get
        {
            // Zero means either nothing has transferred yet or the length is not positive; the
            // division below would divide by zero in that case.
            if (PercentComplete == 0)
            {
                return "Transferring File";
            }

            double totalMilliseconds = elapsed.TotalMilliseconds;
            // Extrapolates linearly: at 0.25 after 30 s the total is 120 s, so 90 s remain, and
            // with the one-second padding the text reads "Approximately 1 minute 31 seconds
            // Remaining".
            TimeSpan timeInFuture =
                TimeSpan.FromMilliseconds(totalMilliseconds / PercentComplete - totalMilliseconds);

            return "Approximately " + timeInFuture.TimeSpanText() + " Remaining";
        }
    }
}
