/*
 * A dialog view model that lets the user choose when an update installs; each button stores an
 * UpdateSnoozeResult in Result and closes the window through ICurrentWindowService. When
 * IdleDelayMinutes has a value, OnLoaded starts a one-second idle timer that fills
 * IdleProgressPercent. Once the delay has passed, that timer hands over to a ten-second countdown
 * that ends in UpdateNow. Cancelling the countdown snoozes for one hour. Every button, and closing
 * or destroying the window, stops both timers so no tick fires after a result is chosen.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class UpdateSnoozeViewModel : ViewModelBase, IDocumentContent
    {
        /// <summary>
        /// Seconds shown in the auto-update countdown once the idle delay has passed.
        /// </summary>
        private const int CountdownStart = 10;

        /// <summary>
        /// The idle timer keeps its own start time in Tag, and a new countdown timer is made each
        /// time a countdown begins.
        /// </summary>
        private DispatcherTimer? _idleTimer;
        private DispatcherTimer? _countdownTimer;
        private int _countdownRemaining;

        public virtual UpdateSnoozeResult Result { get; set; }

        public virtual string WhatsNewUrl { get; set; }

        public virtual bool HasWhatsNewUrl { get; set; }

        public virtual double IdleProgressPercent { get; set; }

        public virtual bool IsCountingDown { get; set; }

        protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

        /// <summary>
        /// Runs through the POCO property-change convention whenever WhatsNewUrl is set, so
        /// HasWhatsNewUrl always follows it.
        /// </summary>
        protected void OnWhatsNewUrlChanged()
        {
            HasWhatsNewUrl = !string.IsNullOrEmpty(WhatsNewUrl);
        }

        /// <summary>
        /// Starts the idle timer that leads to the auto-update countdown when IdleDelayMinutes is set.
        /// </summary>
        public void OnLoaded()
        {
            // A null IdleDelayMinutes turns off the automatic countdown, so the dialog waits for a
            // button.
            if (IdleDelayMinutes.HasValue)
                StartIdleTimer();
        }

        private void StartIdleTimer()
        {
            // Stops any earlier idle timer before it is replaced, so two idle timers never tick at
            // once.
            _idleTimer?.Stop();
            _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Progress is measured from this wall-clock start, not by counting ticks, so a late
            // tick does not slow the progress bar.
            _idleTimer.Tag = DateTime.Now;
            _idleTimer.Tick += OnIdleTimerTick;
            _idleTimer.Start();
        }

        private void OnIdleTimerTick(object? sender, EventArgs e)
        {
            // Ticks from a timer without a start time are ignored.
            if (_idleTimer?.Tag is not DateTime startedAt)
                return;

            var elapsed = (DateTime.Now - startedAt).TotalSeconds;
            // Falls back to 30 minutes if IdleDelayMinutes was cleared after the timer started.
            // For example, 30 minutes gives 1800 seconds, so after 900 seconds the progress is 50.
            var delaySeconds = (IdleDelayMinutes ?? 30) * 60.0;
            // Capped at 100 because the last tick can land after the delay has passed.
            IdleProgressPercent = Math.Min(100, elapsed / delaySeconds * 100);

            // BeginCountdown stops the idle timer, so this branch runs only once.
            if (elapsed >= delaySeconds)
                BeginCountdown();
        }

        private void BeginCountdown()
        {
            _idleTimer?.Stop();
            // The text is set before the first tick, so the user sees "10 seconds" at once instead
            // of after one second.
            _countdownRemaining = CountdownStart;
            IsCountingDown = true;
            UpdateCountdownText();
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += OnCountdownTick;
            _countdownTimer.Start();
        }

        private void OnCountdownTick(object? sender, EventArgs e)
        {
            // After ten one-second ticks the count reaches 0 and the update starts. The tick at 1
            // shows the singular "second".
            _countdownRemaining--;
            UpdateCountdownText();
            if (_countdownRemaining <= 0)
                UpdateNow();
        }

        private void UpdateCountdownText()
        {
            // Adds an "s" for every count except 1.
            CountdownText = $"Updating automatically in {_countdownRemaining} second{(_countdownRemaining == 1 ? "" : "s")}…";
        }

        public void CancelCountdown()
        {
            StopTimers();
            // Cancelling does not keep the dialog open; it closes it with a one-hour snooze.
            Snooze1Hour();
        }

        public void ViewWhatsNew()
        {
            if (string.IsNullOrEmpty(WhatsNewUrl))
                return;

            try
            {
                // UseShellExecute lets the OS open the URL in its default handler. Any failure to
                // launch is swallowed.
                Process.Start(new ProcessStartInfo(WhatsNewUrl) { UseShellExecute = true });
            }
            catch
            {
                // Ignore if browser fails
            }
        }

        public virtual string Version { get; set; } = string.Empty;

        /// <summary>
        /// Idle time (minutes) before the auto-update countdown begins.
        /// </summary>
        public virtual int? IdleDelayMinutes { get; set; } = 30;

        /// <summary>
        /// Current countdown display text (e.g. "Updating automatically in 7 seconds…").
        /// </summary>
        public virtual string CountdownText { get; set; } = string.Empty;

        /// <summary>
        /// Both stops are null-safe, so this can run many times, even before any timer exists.
        /// </summary>
        private void StopTimers()
        {
            _idleTimer?.Stop();
            _countdownTimer?.Stop();
        }

        /// <summary>
        /// Result is set before Close so whoever reads it after the window closes sees the choice.
        /// If no window service is found, Result is still set.
        /// </summary>
        public void UpdateNow()
        {
            StopTimers();
            Result = UpdateSnoozeResult.UpdateNow;
            CurrentWindowService?.Close();
        }

        public void Snooze1Hour()
        {
            StopTimers();
            Result = UpdateSnoozeResult.Snooze1Hour;
            CurrentWindowService?.Close();
        }

        public void Snooze1Day()
        {
            StopTimers();
            Result = UpdateSnoozeResult.Snooze1Day;
            CurrentWindowService?.Close();
        }

        public void Snooze1Week()
        {
            StopTimers();
            Result = UpdateSnoozeResult.Snooze1Week;
            CurrentWindowService?.Close();
        }

        public void Dismiss()
        {
            StopTimers();
            Result = UpdateSnoozeResult.Dismissed;
            CurrentWindowService?.Close();
        }

        public IDocumentOwner? DocumentOwner { get; set; }

        public object? Title => "AlveTro Update";

        /// <summary>
        /// Closing the window without a button leaves Result unchanged; only the timers are
        /// stopped.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
            StopTimers();
        }

        public void OnDestroy()
        {
            StopTimers();
        }
    }
}
