/*
 * Splash window that lists startup progress in one of two modes chosen at construction. In dummy
 * mode, a three-second timer adds a message from a shuffled queue on each tick. In real-progress
 * mode, callers drive the list through AddStartupItem, UpdateCurrentItem and CompleteCurrentItem,
 * and those calls do nothing in the other mode. In both modes the previous item is marked
 * successful before a new one is added, and the list is trimmed to seven entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using AlveTro.Common;
using AlveTro.ViewModels;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for StartupViewWindow.xaml
/// </summary>
public partial class StartupViewWindow : Window
{
    /// <summary>
    /// The parameterless constructor selects the timer-driven dummy mode.
    /// </summary>
    public StartupViewWindow()
        : this(false)
    {
    }

    private readonly DispatcherTimer dispatcherTimer = new DispatcherTimer();
    /// <summary>
    /// Holds shuffled messages not yet shown; it is refilled whenever it runs empty.
    /// </summary>
    private readonly Queue<string> itemQueue = new Queue<string>();
    /// <summary>
    /// The item currently shown as in progress. In real-progress mode it stays null until the first
    /// AddStartupItem call, which is why the public methods check for null.
    /// </summary>
    private StartupItem startupItem = null!;
    private bool _useRealProgress;

    public StartupViewWindow(bool useRealProgress)
    {
        InitializeComponent();
        _useRealProgress = useRealProgress;

        var programDisplay = Debugger.IsAttached ? "DEVELOPER" : string.Empty;
        // With a debugger attached the label reads "Version: v<semver>-DEVELOPER"; otherwise it
        // has no suffix.
        var separator = string.IsNullOrEmpty(programDisplay) ? string.Empty : "-" + programDisplay;
        version.Text = "Version: v" + AlveTroVersionSettings.ProgramVersionSemVer + separator;

        // Only use dummy progress if we're not using real progress
        if (!_useRealProgress)
        {
            // Fills the queue before the first tick, so the first Dequeue has items to take.
            loadQueue();
            dispatcherTimer.Tick += DispatcherTimer_Tick;
            dispatcherTimer.Interval = TimeSpan.FromSeconds(3);

            // Seed item that the first tick marks as successful.
            startupItem = StartupItem.Create("Initializing...");
            StartupItems.Items.Add(startupItem);

            dispatcherTimer.Start();
        }
    }

    public void AddStartupItem(string message)
    {
        if (!_useRealProgress)
        {
            return;
        }

        // Callers may be on another thread, so the update is marshalled to the UI thread; Invoke
        // blocks the caller until it has run.
        this.Dispatcher.Invoke(() =>
        {
            // Mark previous item as complete
            if (startupItem != null)
            {
                startupItem.Success = true;
            }

            // Create new current item
            startupItem = StartupItem.Create(message);
            StartupItems.Items.Add(startupItem);

            // Keep list size manageable
            if (StartupItems.Items.Count > 7)
            {
                // After an add brings the count to eight, the oldest entry is dropped, leaving
                // seven.
                StartupItems.Items.RemoveAt(0);
            }
        });
    }

    public void UpdateCurrentItem(string message)
    {
        if (!_useRealProgress)
        {
            return;
        }

        this.Dispatcher.Invoke(() =>
        {
            if (startupItem != null)
            {
                // Renames the current item in place instead of adding a new row.
                startupItem.Name = message;
            }
        });
    }

    public void CompleteCurrentItem()
    {
        if (!_useRealProgress)
        {
            return;
        }

        this.Dispatcher.Invoke(() =>
        {
            if (startupItem != null)
            {
                startupItem.Success = true;
            }
        });
    }

    /// <summary>
    /// Lets the owner halt the dummy rotation without closing the window.
    /// </summary>
    public void StopTimer()
    {
        dispatcherTimer?.Stop();
    }

    /// <summary>
    /// Builds a new list on every access, so shuffling one copy never reorders later copies.
    /// </summary>
    private List<string> itemList => new List<string>
    {
            "Preparing for Profit...",
            "Loading the Software...",
            "Making Margins Better...",
            "Still Loading...",
            "Getting your Computer Ready...",
            "Launching...",
            "Here it comes...",
            "Making profit since 2003...",
            "Lots to prepare...",
            "Some computers are slower...",
            "Patience is a virtue...",
            "Good things come...",
            "Processing. Please wait.",
            "Loading. Hang tight!",
            "Almost there. Please be patient.",
            "Please wait. We're on it!",
            "Patience is key. Hold on!",
            "Working on it. Stay tuned.",
            "Processing request. Please hold.",
            "One moment. We appreciate your patience.",
            "Hang in there. We're almost done.",
            "Loading data. Please wait.",
            "Just a second. Thanks for waiting.",
            "Please wait. Good things take time.",
            "Almost finished. Please hold on.",
            "Processing. Thanks for your patience.",
            "Hang tight. We're getting there.",
            "Please wait. Almost ready.",
            "Working hard. Please be patient.",
            "Hold on. We're nearly done.",
            "Please wait. It won't be long now.",
            "Processing. Just a moment.",
            "Loading. Your patience is appreciated.",
            "Almost there. Please be patient.",
            "One moment. We're on it.",
            "Hang in there. We're almost done.",
            "Loading. Thanks for your patience.",
            "Processing. Please bear with us.",
            "Hold tight. We're nearly there.",
            "Please wait. We're working on it.",
            "Almost ready. Thanks for waiting.",
            "Processing. Your patience means a lot."
    };

    private void DispatcherTimer_Tick(object sender, EventArgs e)
    {
        startupItem.Success = true;

        // Refilling on exhaustion makes the messages cycle without end, in a new random order each
        // pass.
        if (itemQueue.Count == 0)
        {
            loadQueue();
        }

        var item = itemQueue.Dequeue();

        startupItem = StartupItem.Create(item);
        StartupItems.Items.Add(startupItem);

        if (StartupItems.Items.Count > 7)
        {
            StartupItems.Items.RemoveAt(0);
        }
    }

    private void loadQueue()
    {
        var items = itemList;
        // Uses the IList Shuffle extension, which reorders the list in place before it is
        // enqueued.
        items.Shuffle();
        items.ForEach(x => itemQueue.Enqueue(x));
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // Stopping the timer and unhooking the handler keeps ticks from touching the window after
        // it closes.
        dispatcherTimer.Stop();
        dispatcherTimer.Tick -= DispatcherTimer_Tick;
    }
}
