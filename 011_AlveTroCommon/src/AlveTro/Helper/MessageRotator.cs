using System;
using System.Threading;
using System.Timers;
using AlveTro.Common;

namespace AlveTro.Helper
{
    /// <summary>
    /// Cycles through an array of status messages on a fixed interval and reports each one
    /// via a message callback, alongside the current progress via a progress callback. Used to show
    /// long-running operations are making progress without a real progress source.
    /// </summary>
    public class MessageRotator : IDisposable
    {
        private readonly double interval;
        private readonly double estimatedRuntimeMilliseconds = -1d;
        private string[] messages = Array.Empty<string>();
        private int messageIndex;
        private System.Timers.Timer timer;
        /// <summary>
        /// Start resets this, so elapsed time before Start is measured from construction.
        /// </summary>
        private DateTime startTime = DateTime.Now;
        private readonly Action<string>? OnMessageChanged;
        private readonly Action<SetSplashScreenProgressEventArgs>? OnProgressChanged;
        private readonly object _progressLock = new();
        private double? _manualCurrent;
        private double? _manualTotal;
        private bool _manualMode;

        // Throttle threshold — updates faster than this are skipped to avoid UI lag
        private const int MIN_UPDATE_INTERVAL_MS = 50;
        /// <summary>
        /// MinValue guarantees the first message and progress updates pass the throttle.
        /// </summary>
        private DateTime _lastMessageUpdate = DateTime.MinValue;
        private DateTime _lastProgressUpdate = DateTime.MinValue;

        /// <param name="messages">The status messages to cycle through, in order.</param>
        /// <param name="intervalMilliseconds">How long each message stays before advancing to the next.</param>
        /// <param name="onMessageChanged">Invoked with each new message as the rotator advances.</param>
        /// <param name="onProgressChanged">Invoked with current progress each tick.</param>
        public MessageRotator(string[] messages, double intervalMilliseconds,
            Action<string>? onMessageChanged, Action<SetSplashScreenProgressEventArgs>? onProgressChanged)
        {
            OnMessageChanged = onMessageChanged;
            OnProgressChanged = onProgressChanged;
            interval = intervalMilliseconds;
            timer = new System.Timers.Timer(interval);
            // The setter stops the timer and shows the first message at once, so construction
            // already reports a message.
            Messages = messages;
        }
        
        /// <param name="estimatedRuntimeMilliseconds">Estimated total runtime for time-based progress calculation.</param>
        public MessageRotator(string[] messages, double intervalMilliseconds, double estimatedRuntimeMilliseconds, 
            Action<string>? onMessageChanged, Action<SetSplashScreenProgressEventArgs>? onProgressChanged)
            : this(messages, intervalMilliseconds, onMessageChanged, onProgressChanged)
        {
            this.estimatedRuntimeMilliseconds = estimatedRuntimeMilliseconds;
        }

        ~MessageRotator()
        {
        }

        /// <summary>
        /// The messages to cycle through. Setting this resets the rotation and immediately shows the first message.
        /// </summary>
        public string[] Messages
        {
            get => messages;
            set
            {
                Stop();
                messages = value;
                messageIndex = 0;
                ShowMessageImmediate();
            }
        }

        /// <summary>Starts rotation, immediately showing the first message and then advancing on each tick of the interval.</summary>
        public void Start()
        {
            // Elapsed is removed before it is subscribed, so repeated Start calls keep a single
            // handler.
            if (timer != null && Messages != null && Messages.Length > 0)
            {
                ShowMessage();
                timer.AutoReset = true;
                timer.Elapsed -= Timer_Elapsed;
                timer.Elapsed += Timer_Elapsed;
                startTime = DateTime.Now;
                timer.Start();
            }
        }

        /// <summary>Stops rotation. The rotator can be restarted with <see cref="Start"/>.</summary>
        public void Stop()
        {
            timer?.Stop();
        }

        /// <summary>Releases the underlying timer and event subscription.</summary>
        public void Dispose()
        {
            if (timer != null)
            {
                try
                {
                    timer.Elapsed -= Timer_Elapsed;
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
                catch { }
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Show the next message on a background thread
            var thread = new Thread(ShowMessage) { IsBackground = true };
            // Each tick starts a new background thread, so slow callbacks can overlap; the
            // throttle drops calls closer together than 50 ms.
            thread.Start();
        }

        private void ShowMessage()
        {
            try
            {
                // Throttle message updates to prevent UI lag
                var now = DateTime.Now;
                // A skipped update also skips UpdateProgress and leaves messageIndex unchanged, so
                // no message is lost, only delayed.
                if ((now - _lastMessageUpdate).TotalMilliseconds < MIN_UPDATE_INTERVAL_MS)
                    return;
                _lastMessageUpdate = now;
                
                if (OnMessageChanged != null)
                {
                    if (Messages != null && Messages.Length > 0)
                    {
                        if (messageIndex >= Messages.Length)
                            messageIndex = 0; // go back to beginning after last message is shown
                        string currentMessage = Messages[messageIndex];
                        TimeSpan elapsed = DateTime.Now - startTime;
                        // The elapsed suffix appears only after five seconds, e.g. "Loading
                        // (Elapsed: 12s)".
                        if (elapsed.TotalSeconds > 5.0)
                        {
                            currentMessage = currentMessage + " (Elapsed: " + FormatElapsedTime(elapsed) + ")";
                        }
                        OnMessageChanged(currentMessage);
                        messageIndex++;
                    }
                }
                // Progress is reported even when there is no message callback.
                UpdateProgress();
            }
            catch { }
        }
        
        /// <summary>Immediately sets the first message without waiting for the first timer tick.</summary>
        private void ShowMessageImmediate()
        {
            try
            {
                if (OnMessageChanged != null && Messages != null && Messages.Length > 0)
                {
                    string currentMessage = Messages[0];
                    TimeSpan elapsed = DateTime.Now - startTime;
                    if (elapsed.TotalSeconds > 5.0)
                    {
                        currentMessage = currentMessage + " (Elapsed: " + FormatElapsedTime(elapsed) + ")";
                    }
                    OnMessageChanged(currentMessage);
                    UpdateProgress();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports manual progress when set, otherwise progress based on elapsed time vs estimated runtime.
        /// Once elapsed time reaches the estimate, the reported elapsed time is scaled by 1.25.
        /// </summary>
        private void UpdateProgress()
        {
            try
            {
                // Throttle progress updates to prevent UI lag
                var elapsed = (DateTime.Now - _lastProgressUpdate).TotalMilliseconds;
                if (elapsed < MIN_UPDATE_INTERVAL_MS)
                    return;
                _lastProgressUpdate = DateTime.Now;
                
                if (OnProgressChanged != null)
                {
                    double? manualCurrent, manualTotal;
                    bool manualMode;
                    lock (_progressLock)
                    {
                        manualCurrent = _manualCurrent;
                        manualTotal = _manualTotal;
                        manualMode = _manualMode;
                    }
                    
                    // Manual values with a zero total, or cleared values, report nothing while
                    // manual mode is on; time-based progress stays off.
                    if (manualMode && manualCurrent.HasValue && manualTotal.HasValue && manualTotal.Value > 0)
                    {
                        // Manual progress mode - just set the progress with explicit values
                        OnProgressChanged(new SetSplashScreenProgressEventArgs(manualCurrent.Value, manualTotal.Value));
                    }
                    else if (!manualMode && estimatedRuntimeMilliseconds > 0)
                    {
                        // Time-based progress calculation - only when manual mode is turned off
                        double elapsedMs = DateTime.Now.Subtract(startTime).TotalMilliseconds;
                        
                        // Past the estimate the value is scaled by 1.25, e.g. 10000 ms elapsed on
                        // an 8000 ms estimate reports 12500; ProgressPercentage caps this at 100.
                        if (elapsedMs >= estimatedRuntimeMilliseconds)
                        {
                            elapsedMs *= 1.25;
                        }
                        OnProgressChanged(new SetSplashScreenProgressEventArgs(elapsedMs, estimatedRuntimeMilliseconds));
                    }
                }
            }
            catch
            {
                // Ignore progress update errors to prevent cascading failures
            }
        }
        
        private string FormatElapsedTime(TimeSpan elapsed)
        {
            if (elapsed.TotalHours >= 1.0)
            {
                // Hours use TotalHours so runs over a day still show, e.g. 26:05:09.
                return $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            }
            else if (elapsed.TotalMinutes >= 1.0)
            {
                return $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            }
            else
            {
                return $"{elapsed.Seconds}s";
            }
        }

        /// <summary>
        /// Manually set progress by step number and total steps.
        /// </summary>
        /// <param name="stepNumber">Current step number (1-based)</param>
        /// <param name="stepCount">Total number of steps</param>
        public void SetSplashScreenProgress(int stepNumber, int stepCount)
        {
            // A non-positive step count is ignored so no division by zero can reach the
            // percentage.
            if (stepCount <= 0) return;
            
            // Ensure step number is within valid range
            if (stepNumber < 0) stepNumber = 0;
            if (stepNumber > stepCount) stepNumber = stepCount;
            
            double progress = (double)stepNumber;
            double maxProgress = (double)stepCount;
            
            SetSplashScreenProgress(progress, maxProgress);
        }
        
        /// <summary>
        /// Manually set progress by current and total values.
        /// </summary>
        /// <param name="current">Current progress value</param>
        /// <param name="total">Total progress value</param>
        public void SetSplashScreenProgress(double current, double total)
        {
            // Mode and values are stored even when the throttle below drops the immediate report,
            // so the next tick shows them.
            if (total <= 0) return;
            
            lock (_progressLock)
            {
                _manualCurrent = current;
                _manualTotal = total;
                _manualMode = true;
            }
            
            // Immediately update progress bar with manual value, but throttle to prevent UI lag
            var elapsed = (DateTime.Now - _lastProgressUpdate).TotalMilliseconds;
            if (elapsed >= MIN_UPDATE_INTERVAL_MS)
            {
                _lastProgressUpdate = DateTime.Now;
                try
                {
                    OnProgressChanged?.Invoke(new SetSplashScreenProgressEventArgs(current, total));
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Manually set progress by percentage (0-100).
        /// </summary>
        /// <param name="percent">Progress percentage (0-100)</param>
        public void SetSplashScreenProgressPercent(double percent)
        {
            // Ensure percent is between 0 and 100
            if (percent < 0) percent = 0;
            // Percent maps to a total of 100, e.g. 150 is reported as 100 of 100.
            if (percent > 100) percent = 100;
            
            SetSplashScreenProgress(percent, 100.0);
        }
        
        /// <summary>
        /// Enable internal progress calculation (time-based).
        /// </summary>
        public void EnableInternalProgress()
        {
            lock (_progressLock)
            {
                _manualMode = false;
                _manualCurrent = null;
                _manualTotal = null;
            }
        }
        
        /// <summary>
        /// Clear manual progress values but stay in manual mode.
        /// </summary>
        public void ClearManualProgressValues()
        {
            lock (_progressLock)
            {
                _manualCurrent = null;
                _manualTotal = null;
                _manualMode = true;
            }
        }

        /// <summary>Forces an immediate update using current progress mode</summary>
        public void ForceUpdate()
        {
            // Always shows the first message, not the current one in the rotation.
            ShowMessageImmediate();
        }
    }
}
