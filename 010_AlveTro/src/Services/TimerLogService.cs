using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AlveTro.Common.Extensions;

namespace AlveTro.Services;

/// <summary>
/// Logs how long something takes, in pieces.
///
/// Used to build a simple text log of steps and how long they took. The text is kept in memory.
/// </summary>
public class TimerLogService : IDisposable
{
  /// <summary>
  /// The lines logged so far. The first entry is the start, and the last entries are the end and
  /// the total run time.
  /// </summary>
  private List<string> eventsLog = new List<string>();
  /// <summary>
  /// Started by LogStart and stopped by Dispose; elapsed times before LogStart read as zero.
  /// </summary>
  private Stopwatch stopwatch = new Stopwatch();
  private string title = string.Empty;

  public TimerLogService(ILogger<TimerLogService> logger) { }

  /// <summary>
  /// Logs one line plus how long it took since LogStart. The line is indented with a tab.
  /// </summary>
  public void LogEvent(string message)
  {
    this.eventsLog.Add("\t" + this.stopwatch.Elapsed.ToHumanReadableString() + "\t" + message);
  }

  /// <summary>
  /// Starts the stopwatch and writes the first line: the title and the time it started.
  /// </summary>
  public void LogStart(string title)
  {
    this.title = title;
    // A new list each run drops lines from an earlier run.
    this.eventsLog = new List<string>();
    this.stopwatch.Start();
    this.eventsLog.Add($"STARTED:\t{title} at {DateTime.Now:t}");
  }

  /// <summary>
  /// Logs an error and how long the run had gone on when it failed. (The caller decides what to
  /// do with the error message itself.)
  /// </summary>
  public void LogError(Exception ex)
  {
    this.eventsLog.Add("\t[ERR]");
    // The elapsed time is the time since LogStart, not since the last event.
    this.eventsLog.Add("\t" + this.stopwatch.Elapsed.ToHumanReadableString() + "\t" + ex.Message);
  }

  /// <summary>
  /// Stops the stopwatch and writes the last two lines: when it ended and how long the whole thing
  /// took.
  /// </summary>
  public void Dispose()
  {
    this.stopwatch.Stop();
    this.eventsLog.Add($"ENDED:\t{this.title} at {DateTime.Now:t}");
    // The total is read after Stop, so it matches the ENDED line.
    this.eventsLog.Add("Total Run Time: " + this.stopwatch.Elapsed.ToHumanReadableString());
  }
}
