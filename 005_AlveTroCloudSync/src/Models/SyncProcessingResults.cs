using AlveTro.Common;
using AlveTro.Common.Enums;
using System;
using System.Diagnostics;
using System.Text;
using System.Timers;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// This tracks one sync pass. It keeps a text log and the elapsed time, and once a second it raises
/// splash-screen progress events from a timer.
/// </summary>
public class SyncProcessingResults
{
    private readonly SyncTableType syncTableType;
    private DateTime estimatedCompletionTime;
    private readonly StringBuilder log;
    private readonly DateTime startTime;
    private readonly Stopwatch stopWatch;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so subscribers that update UI
    /// have to marshal back to the UI thread themselves.
    /// </summary>
    private readonly System.Timers.Timer timer;

    public SyncProcessingResults(SyncTableType syncTableType)
    {
        log = new StringBuilder();
        // The log starts before the timer starts, so "Sync Started" is always the first line.
        AddToLog($"Sync Started at {DateTime.Now:T}");
        stopWatch = new Stopwatch();
        stopWatch.Start();
        timer = new System.Timers.Timer(1000);        // 1 second = aprox throttle of amount of times the splash screen's progres bar will increment.
        timer.Elapsed += Timer_Elapsed;
        timer.Start();

        this.syncTableType = syncTableType;
        // startTime is set after the timer starts. A tick that fired before this assignment would
        // compute its elapsed time from DateTime.MinValue.
        startTime = DateTime.Now;
    }

    /// <summary>
    /// Fires when the progress should change on the loading screen if there is one.
    /// </summary>
    public event EventHandler<SetSplashScreenProgressEventArgs>? OnSetSplashScreenProgress;

    /// <summary>
    /// Fires when the state on the loading screen if there is one.
    /// </summary>
    public event EventHandler<string>? OnSetSplashScreenState;

    /// <summary>
    /// Fires when the splash screen should appear if there is one.
    /// </summary>
    public event EventHandler<bool>? OnShowSplashScreen;

    /// <summary>
    /// This stays null after a Fail call that had no exception, and after Success.
    /// </summary>
    public Exception Exception { get; private set; }

    public TimeSpan ProcessingTime { get { return stopWatch.Elapsed; } }

    /// <summary>
    /// Number of delta rows processed in this pass (inserted or updated). Not the full source
    /// table total — see <see cref="LocalRecordTotalCount"/> for that.
    /// </summary>
    public int RecordsProcessed { get; set; }

    public int CloudRecordsToProcess { get; set; }

    public string ResultLog { get { return log.ToString(); } }

    private string ProcessName
    {
        get
        {
            return syncTableType switch
            {
                SyncTableType.MMVendorData => "MMVendorData Sync",
                SyncTableType.VendorGTIN => "VendorGTIN Sync",
                _ => "Sync"
            };

        }

    }

    public int CloudRecordTotalCount { get; set; }

    public int LocalRecordTotalCount { get; set; }

    public void AddToLog(string text, Exception ex = null)
    {
        if (ex == null)
        {
            log.AppendLine($"{text}");
        }
        else
        {
            log.AppendLine($"{text}\n\t{ex.Message}");
        }
    }

    public void Fail(Exception exception = null)
    {
        stopWatch.Stop();
        timer.Stop();

        if (exception != null)
        {
            // Elapsed.Seconds is only the seconds component, so a run of 1 minute 5 seconds is
            // logged as 5 seconds.
            AddToLog($"Sync EXCEPTION in {stopWatch.Elapsed.Seconds:d1} Seconds", exception);
            Exception = exception;
        }
        else
        {
            AddToLog($"Sync FAIL in {stopWatch.Elapsed.Seconds:d1} Seconds");
        }
    }

    /// <summary>
    /// Adds final log messages, stops timer, does final progress/status bar updates, records the processing time and records processed.
    /// </summary>
    /// <param name="records"></param>
    /// <param name="onPersistProcessingTime"></param>
    public void Success(int records, Action<string, string>? onPersistProcessingTime = null)
    {
        stopWatch.Stop();
        // Stopping the timer first ensures no further progress event fires after completion, apart
        // from a tick that is already running.
        timer.Stop();

        AddToLog($"Sync Finished at {DateTime.Now:T}");
        AddToLog($"\tSUCCESS.  Processed {records} Records in {stopWatch.Elapsed.Seconds:d1} Seconds");

        RecordsProcessed = records;

        // The first argument is the elapsed time as text, for example "00:01:05.1234567", and the
        // second is the table type name.
        if (onPersistProcessingTime != null)
            onPersistProcessingTime(stopWatch.Elapsed.ToString(), syncTableType.ToString());
    }

    /// <summary>
    /// Above one hour this uses the general short format. Otherwise it reports only whole minutes,
    /// or only seconds, so 1 minute 50 seconds reads as "1 minutes remaining".
    /// </summary>
    private static string TimeRemaining(TimeSpan timeSpan)
    {
        var result = new StringBuilder();
        if (timeSpan.Hours > 0)
        {
            result.Append($"{timeSpan:g} remaining");
        }
        else if (timeSpan.Minutes > 0)
        {
            result.Append($"{timeSpan.Minutes} minutes remaining");
        }
        else
        {
            result.Append($"{timeSpan.Seconds} seconds remaining");
        }

        return result.ToString();
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (OnShowSplashScreen != null)
            OnShowSplashScreen(this, true);

        // estimatedCompletionTime starts at default(DateTime), so the first tick always takes this
        // branch.
        if (DateTime.Now >= estimatedCompletionTime)
        {
            // once we reach the estimated time, bump the numbers a little
            var bumpAmount = TimeSpan.FromMilliseconds((DateTime.Now.Subtract(startTime)).TotalMilliseconds * 1.25);

            estimatedCompletionTime = DateTime.Now.Add(bumpAmount);
        }

        // Progress is sent as elapsed and remaining milliseconds, not as a percentage, so the
        // receiver has to compute the ratio.
        var currentProgress = DateTime.Now.Subtract(startTime).TotalMilliseconds;
        var timeSpan = estimatedCompletionTime.Subtract(DateTime.Now);
        var timeRemaining = timeSpan.TotalMilliseconds;
        OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(currentProgress, timeRemaining));

        OnSetSplashScreenState?.Invoke(this, ProcessName + " has " + TimeRemaining(timeSpan));
    }
}
