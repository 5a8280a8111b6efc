/*
 * Shows the live state of one background job type in a window that refreshes itself. On load and
 * on each tick of a dispatcher timer, the window asks the status service for the latest record of
 * its job type. It passes that record, or null, to a view model, which turns it into display text,
 * progress values and a failure message for the XAML to bind. The timer starts in the constructor
 * and stops when the window closes. A refresh that throws is ignored, so the next tick simply
 * tries again.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using DevExpress.Mvvm;
using AlveTro.Common.Services.Background;

namespace AlveTro.Views.Popups;

/// <summary>
/// Live status monitor window for long-running background jobs.
/// Polls the job status once per second while open.
/// </summary>
public partial class BackgroundJobStatusWindow : Window
{
    private readonly IBackgroundJobStatusService statusService;
    private readonly BackgroundJobType jobType;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so RefreshAsync resumes there and can set
    /// view-model properties directly.
    /// </summary>
    private readonly DispatcherTimer timer;
    private readonly BackgroundJobStatusWindowViewModel vm;

    public BackgroundJobStatusWindow(
        IBackgroundJobStatusService statusService,
        BackgroundJobType jobType,
        string jobLabel)
    {
        InitializeComponent();
        this.statusService = statusService;
        this.jobType = jobType;

        vm = new BackgroundJobStatusWindowViewModel { JobLabel = jobLabel };
        DataContext = vm;

        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The async lambda behaves as async void, which is why RefreshAsync has to catch its own
        // exceptions.
        timer.Tick += async (_, _) => await RefreshAsync();

        // Refreshing on Loaded fills the display at once instead of leaving it blank until the
        // first tick a second later.
        Loaded += async (_, _) => await RefreshAsync();
        timer.Start();
        // Stopping on Closed keeps the timer from polling the service and updating a window that
        // is no longer shown.
        Closed += (_, _) => timer.Stop();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            // A null record means nothing has been stored for this job type yet, and Update shows
            // a placeholder for it.
            BackgroundJobStatusRecord? record = await statusService.GetAsync(jobType);
            vm.Update(record);
        }
        catch { /* ignore transient DB errors during polling */ }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Holds only display-ready values. Each call to Update sets every property except JobLabel, so the
/// screen always reflects the latest record alone.
/// </summary>
public sealed class BackgroundJobStatusWindowViewModel : BindableBase
{
    public string JobLabel { get => GetProperty(() => JobLabel); set => SetProperty(() => JobLabel, value); }

    public string StateText { get => GetProperty(() => StateText); set => SetProperty(() => StateText, value); }

    public int ProgressCurrent { get => GetProperty(() => ProgressCurrent); set => SetProperty(() => ProgressCurrent, value); }
    public int ProgressTotal { get => GetProperty(() => ProgressTotal); set => SetProperty(() => ProgressTotal, value); }

    public bool IsIndeterminate { get => GetProperty(() => IsIndeterminate); set => SetProperty(() => IsIndeterminate, value); }

    public string ProgressText { get => GetProperty(() => ProgressText); set => SetProperty(() => ProgressText, value); }

    public string PhaseText { get => GetProperty(() => PhaseText); set => SetProperty(() => PhaseText, value); }

    public string ElapsedText { get => GetProperty(() => ElapsedText); set => SetProperty(() => ElapsedText, value); }

    public string MessageText { get => GetProperty(() => MessageText); set => SetProperty(() => MessageText, value); }
    public Visibility MessageVisible { get => GetProperty(() => MessageVisible); set => SetProperty(() => MessageVisible, value); }

    public void Update(BackgroundJobStatusRecord? r)
    {
        // Every field is cleared here so that values from an earlier poll do not linger.
        if (r is null)
        {
            StateText = "No status recorded.";
            PhaseText = string.Empty;
            IsIndeterminate = false;
            ProgressCurrent = 0;
            ProgressTotal = 0;
            ProgressText = string.Empty;
            ElapsedText = string.Empty;
            MessageText = string.Empty;
            MessageVisible = Visibility.Collapsed;
            return;
        }

        StateText = r.State.ToString();
        PhaseText = string.IsNullOrWhiteSpace(r.CurrentPhase) ? string.Empty : r.CurrentPhase!;
        ProgressTotal = r.ProgressTotal;
        ProgressCurrent = r.ProgressCurrent;

        bool running = r.State == BackgroundJobState.Running;
        // The bar spins only while the job is running with no known total; a total of 0 in any
        // other state shows a static bar.
        IsIndeterminate = running && r.ProgressTotal <= 0;
        // For example, current 37 and total 120 give "37 / 120", while a total of 0 or less gives
        // no text.
        ProgressText = r.ProgressTotal > 0 ? $"{r.ProgressCurrent} / {r.ProgressTotal}" : string.Empty;

        DateTime? start = r.StartedUtc;
        // A job with no finish time is measured up to now, so its elapsed time grows on every
        // poll, while a finished job's time stays fixed.
        DateTime end = r.FinishedUtc ?? DateTime.UtcNow;
        // For example, a start of 10:00:00 and a finish of 11:02:05 show "Elapsed: 01:02:05". The
        // hh format drops whole days, so the hours wrap after 24.
        ElapsedText = start.HasValue ? $"Elapsed: {end - start.Value:hh\\:mm\\:ss}" : string.Empty;

        // Surface the persisted Message for failed jobs — the header alone tells a user a job
        // failed but not why.
        bool failedWithMessage = r.State == BackgroundJobState.Failed
                              && !string.IsNullOrWhiteSpace(r.Message);
        MessageText = failedWithMessage ? r.Message! : string.Empty;
        MessageVisible = failedWithMessage ? Visibility.Visible : Visibility.Collapsed;
    }
}
