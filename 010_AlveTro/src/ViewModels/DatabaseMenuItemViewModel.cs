/*
 * Backs one entry of a database menu, which is either a fixed action ("Connect to existing
 * database", "Create a new database", "More...") or a database shown as optional server\name plus
 * "(Active)" or a relative time since LastConnected. A DispatcherTimer keeps that relative time
 * current by raising DisplayText changes. It ticks every minute for connections made today and
 * shortly after the next midnight for those under 30 days old, and no timer runs for older ones.
 * Checking the item stops the timer and stamps LastConnected; unchecking restarts the timer from
 * that stamp. Instances come from Create through the DevExpress POCO factory, and Dispose stops
 * the timer.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models;
using System.Text;
using System.Windows.Threading;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModelSource.Create generates a subclass at runtime in which the virtual auto-properties
/// raise PropertyChanged.
/// </summary>
[POCOViewModel]
public class DatabaseMenuItemViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Backing field for IsChecked, whose setter has side effects on the timer, LastConnected and
    /// the event.
    /// </summary>
    private bool isChecked;
    /// <summary>
    /// Null whenever no refresh is scheduled; StopUpdateTimer sets it back to null.
    /// </summary>
    private DispatcherTimer? updateTimer;
    private bool disposedValue;

    public virtual string DatabaseName { get; set; } = string.Empty;
    public virtual string ServerName { get; set; } = string.Empty;

    /// <summary>
    /// Used for the More entry, so no timer is ever started for it.
    /// </summary>
    protected DatabaseMenuItemViewModel()
    {
        IsMoreItem = true;
    }

    public DatabaseMenuItemViewModel(DatabaseMenuItem databaseMenuItem)
    {
        ServerName = databaseMenuItem.ServerName;
        DatabaseName = databaseMenuItem.DatabaseName;
        // Runs the IsChecked setter before LastConnected and IsMoreItem are copied. For an
        // unchecked item that setter sees the default LastConnected, which is over 30 days old, so
        // it schedules nothing.
        IsChecked = databaseMenuItem.IsChecked;
        ShowServerName = databaseMenuItem.ShowServerName;
        LastConnected = databaseMenuItem.IsChecked ? DateTime.Now : databaseMenuItem.LastConnected;
        IsMoreItem = databaseMenuItem.IsMoreItem;
        IsConnectExistingItem = databaseMenuItem.IsConnectExistingItem;
        IsCreateNewItem = databaseMenuItem.IsCreateNewItem;

        // The real timer starts here, after LastConnected and IsMoreItem hold their copied values.
        if (!IsMoreItem && !IsChecked)
        {
            StartUpdateTimer();
        }
    }

    /// <summary>
    /// Picks the refresh rate from LastConnected. A time of 09:15 today ticks every minute. A time
    /// three days ago, at 14:00 now, waits until 00:01 tomorrow, an interval of 10 hours 1 minute.
    /// Thirty days or more leaves updateTimer null.
    /// </summary>
    private void StartUpdateTimer()
    {
        var timeSinceConnection = DateTime.Now - LastConnected;

        if (LastConnected.Date == DateTime.Today)
        {
            // Update every minute for today's connections
            updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
        }
        else if (timeSinceConnection.TotalDays < 30)
        {
            // Update at the start of next day plus one minute
            var nextUpdate = DateTime.Now.Date.AddDays(1).AddMinutes(1) - DateTime.Now;
            // This interval is computed once, so OnTimerTick restarts the timer to work out the
            // next midnight.
            updateTimer = new DispatcherTimer
            {
                Interval = nextUpdate
            };
        }
        else
        {
            // No need to update for older dates
            return;
        }

        updateTimer.Tick += OnTimerTick;
        updateTimer.Start();
    }

    /// <summary>
    /// Raises DisplayText first so the view re-reads the relative text, then decides whether the
    /// timer should change mode, stop or be rescheduled.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        RaisePropertyChanged(nameof(DisplayText));

        if (updateTimer == null) return;

        // Update interval if needed
        var timeSinceConnection = DateTime.Now - LastConnected;
        // A minute timer whose LastConnected is no longer today means midnight has passed, so
        // restarting switches it to the day-based branch.
        if (updateTimer.Interval == TimeSpan.FromMinutes(1) &&
            LastConnected.Date != DateTime.Today)
        {
            // Switch from minute-based to day-based updates
            StopUpdateTimer();
            StartUpdateTimer();
        }
        else if (timeSinceConnection.TotalDays >= 30)
        {
            // Stop updating if it's been more than 30 days
            StopUpdateTimer();
        }
        else if (updateTimer.Interval.TotalHours > 1)
        {
            // Reschedule the day-based update
            StopUpdateTimer();
            StartUpdateTimer();
        }
    }

    /// <summary>
    /// Does nothing when no timer exists, so callers can call it before every restart. Removing the
    /// Tick handler keeps a stopped timer from calling back into this item.
    /// </summary>
    private void StopUpdateTimer()
    {
        if (updateTimer != null)
        {
            updateTimer.Stop();
            updateTimer.Tick -= OnTimerTick;
            updateTimer = null;
        }
    }

    /// <summary>
    /// Raised only when the item becomes checked, always with true.
    /// </summary>
    public event EventHandler<bool>? OnIsCheckedChanged;

    /// <summary>
    /// The action flags take precedence in the order connect, create, more. For example, with
    /// server SRV, database Sales and ShowServerName set, this gives "SRV\Sales (Active)" when
    /// checked and "SRV\Sales (5 days ago)" five days after the last connection.
    /// </summary>
    public virtual string DisplayText
    {
        get
        {
            if (IsConnectExistingItem)
                return "Connect to existing database";
            if (IsCreateNewItem)
                return "Create a new database";
            if (IsMoreItem)
                return "More...";

            StringBuilder displayText = new();

            if (ShowServerName)
            {
                displayText.Append($"{ServerName}\\");
            }

            displayText.Append(DatabaseName);

            if (IsChecked)
            {
                displayText.Append(" (Active)");
            }
            else
            {
                displayText.Append($" ({GetTimeAgoText()})");
            }

            return displayText.ToString();
        }
    }

    /// <summary>
    /// Today's connections give "just now" under one minute, "42m ago" under an hour, and hours
    /// otherwise. Earlier connections under 30 days use truncated whole days. So 23:50 yesterday
    /// seen at 00:10 is 0 days and prints "yesterday", as does 1 day. From 30 days on, the text is
    /// the short date in the current culture.
    /// </summary>
    private string GetTimeAgoText()
    {
        var timeSinceConnection = DateTime.Now - LastConnected;

        // If connected today, use minutes and hours
        if (LastConnected.Date == DateTime.Today)
        {
            if (timeSinceConnection.TotalMinutes < 1)
                return "just now";
            if (timeSinceConnection.TotalMinutes < 60)
                return $"{(int)timeSinceConnection.TotalMinutes}m ago";
            if (timeSinceConnection.TotalHours < 24)
                return $"{(int)timeSinceConnection.TotalHours}h ago";
        }

        // For other times, less than 30 days
        if (timeSinceConnection.TotalDays < 30)
        {
            var days = (int)timeSinceConnection.TotalDays;
            return days <= 1 ? "yesterday" : $"{days} days ago";
        }

        // More than 30 days
        return LastConnected.ToShortDateString();
    }

    public virtual bool IsChecked
    {
        get { return isChecked; }
        // Checking stamps LastConnected with now, so a later uncheck counts time from that moment.
        // Both IsChecked and DisplayText are raised because the text depends on the flag.
        set
        {
            isChecked = value;
            if (isChecked)
            {
                StopUpdateTimer();
                LastConnected = DateTime.Now;
            }
            else if (!IsMoreItem)
            {
                StopUpdateTimer();
                StartUpdateTimer();
            }
            if (OnIsCheckedChanged != null && isChecked)
                OnIsCheckedChanged.Invoke(this, value);

            RaisePropertiesChanged(nameof(IsChecked), nameof(DisplayText));
        }
    }

    public virtual bool IsConnectExistingItem { get; set; }
    public virtual bool IsCreateNewItem { get; set; }
    public virtual bool IsMoreItem { get; set; }
    public virtual DateTime LastConnected { get; set; }
    public virtual bool ShowServerName { get; set; }

    /// <summary>
    /// Callers should create items here rather than with new, so the virtual properties get change
    /// notification.
    /// </summary>
    public static DatabaseMenuItemViewModel Create(DatabaseMenuItem databaseMenuItem)
    {
        return ViewModelSource.Create(() => new DatabaseMenuItemViewModel(databaseMenuItem));
    }

    /// <summary>
    /// disposedValue makes repeated calls do nothing; stopping the timer ends the ticks that would
    /// keep refreshing a discarded item.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                StopUpdateTimer();
            }
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
