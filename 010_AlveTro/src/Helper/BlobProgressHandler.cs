/*
 * Reports the progress of a long byte transfer to a splash screen as a fraction and an estimated
 * time remaining. The total size is read once, in the constructor, from the local file at the
 * given path. The caller passes each new byte count to Report. Report passes the updates on at
 * most once a second, and only when the file length is above zero. Dispose stops both stopwatches.
 */
using System;
using System.Diagnostics;
using AlveTro.Common;

namespace AlveTro.Helper;

public class BlobProgressHandler : IProgress<long>, IDisposable
{
    private readonly Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress;
    private readonly Action<string> setSplashScreenState;
    private readonly long fileLength;
    private readonly DateTime start = DateTime.Now;
    /// <summary>
    /// Times the gap since the last update was sent, which keeps updates to at most one per second.
    /// </summary>
    private readonly Stopwatch reportWatch = new Stopwatch();
    /// <summary>
    /// Runs from construction onward and gives the elapsed time used in the remaining-time
    /// estimate.
    /// </summary>
    private readonly Stopwatch stopWatch = new Stopwatch();
    private long downloadedBytes;
    public BlobProgressHandler(string localFilePath,Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
    {
        this.setSplashScreenProgress = setSplashScreenProgress;
        this.setSplashScreenState = setSplashScreenState;
        FileInfo info = new FileInfo(localFilePath);
        fileLength = info.Length;
        stopWatch.Start();
    }

    public TimeSpan Elapsed => DateTime.Now.Subtract(start);

    public string ElapsedText => TimespanToReadableString(Elapsed);

    private double PercentComplete => fileLength > 0 ? Convert.ToDouble(downloadedBytes) / Convert.ToDouble(fileLength) : 0;

    private string TimeRemaining
    {
        get
        {
            if (PercentComplete > 0)
            {
                // Elapsed divided by the fraction done gives the estimated total time, and
                // subtracting elapsed leaves the time still to go. Example: 20 s at 0.25 gives 80
                // s total and 60 s left, shown as "1 minute 1 second".
                TimeSpan ts = TimeSpan.FromMilliseconds(stopWatch.ElapsedMilliseconds / PercentComplete).Subtract(stopWatch.Elapsed);
                return TimespanToReadableString(ts);
            }

            return "processing!";
        }
    }

    public void Dispose()
    {
        if (reportWatch.IsRunning)
        {
            reportWatch.Stop();
        }

        if (stopWatch.IsRunning)
        {
            stopWatch.Stop();
        }
    }

    public void Report(long value)
    {
        downloadedBytes = value;
        if (fileLength > 0)
        {
            // The first call always reports, because reportWatch has not been started yet.
            if (!reportWatch.IsRunning || (reportWatch.ElapsedMilliseconds >= 1000))
            {
                if (setSplashScreenProgress is not null)
                {
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(downloadedBytes, fileLength));
                }

                if (setSplashScreenState is not null)
                {
                    setSplashScreenState($"Remaining: " + TimeRemaining);
                }

                // Reset stops the stopwatch and zeroes it, so it is started again here to time the
                // next one-second gap.
                reportWatch.Reset();
                if (!reportWatch.IsRunning)
                {
                    reportWatch.Start();
                }


            }
        }
    }

    /// <summary>
    /// Adds one second before formatting, so a span under one second still reads as "1 second". The
    /// text shows the two largest units, each with its plural added where needed.
    /// </summary>
    private string TimespanToReadableString(TimeSpan span)
    {
        TimeSpan ts = span.Add(TimeSpan.FromSeconds(1));
        // This branch is reached only when the span passed in is exactly minus one second.
        if (ts == TimeSpan.FromSeconds(0)) return "working!";
        if (ts.Duration().Days > 0) return $"{ts.Days} day{(ts.Days == 1 ? string.Empty : "s")} {ts.Hours} hour{(ts.Hours == 1 ? string.Empty : "s")}";
        if (ts.Duration().Hours > 0) return $"{ts.Hours} hour{(ts.Hours == 1 ? string.Empty : "s")} {ts.Minutes} minute{(ts.Minutes == 1 ? string.Empty : "s")}";
        if (ts.Duration().Minutes > 0) return $"{ts.Minutes} minute{(ts.Minutes == 1 ? string.Empty : "s")} {ts.Seconds} second{(ts.Seconds == 1 ? string.Empty : "s")}";
        if (ts.Duration().Seconds > 0) return $"{ts.Seconds} second{(ts.Seconds == 1 ? string.Empty : "s")}";
        return "1 second";
    }



}
