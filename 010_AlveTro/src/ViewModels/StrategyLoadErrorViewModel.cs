/*
 * Holds the state of a dialog shown when a strategy fails to load, in which the user picks ignore,
 * wait or abort. Initialize must be called first. Choosing ignore, either as the saved preference
 * or through a radio property, starts a one-second countdown that updates CountdownText,
 * CountdownProgress and the action button caption. When the countdown reaches zero it sets
 * ClosedByCountdown and invokes CloseDialog, and choosing anything else through a radio property
 * stops it. The view supplies the CloseDialog and UpdateButtonCaption callbacks, and CopyDetails
 * puts the details on the clipboard with brief feedback on the copy button.
 */
using System.Windows;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class StrategyLoadErrorViewModel
{
    /// <summary>
    /// Non-null only while a countdown runs. StopCountdown detaches and clears it, and
    /// OnSelectedActionChanged stops it before starting a new one.
    /// </summary>
    private DispatcherTimer? _countdownTimer;
    private DispatcherTimer? _copyFeedbackTimer;
    private Action<string>? _updateButtonCaption;
    /// <summary>
    /// Full countdown length; Initialize keeps it at 1 or more, and it is the divisor for
    /// CountdownProgress.
    /// </summary>
    private int _totalCountdownSeconds = 10;

    private const string ButtonBaseCaption = "Accept and Continue";
    private const string CopyCaption = "Copy";

    /// <summary>
    /// Wait and any unlisted value both show the base caption.
    /// </summary>
    private string ActionButtonCaption => SelectedAction switch
    {
        StrategyLoadErrorAction.IgnoreAndContinue => "Ignore and Continue",
        StrategyLoadErrorAction.Wait => ButtonBaseCaption,
        StrategyLoadErrorAction.Abort => "Abort Execution",
        _ => ButtonBaseCaption
    };

    // --- Radio Button-Bindable Properties ---
    // Bridge between bool properties (for RadioButton binding) and SelectedAction enum

    public virtual bool IsIgnoreSelected
    {
        get => SelectedAction == StrategyLoadErrorAction.IgnoreAndContinue;
        // Only a obrito is acted on. The binding also writes false to the radio button being
        // cleared, and that must not reset the action or stop the countdown a second time.
        set { if (value) { SelectedAction = StrategyLoadErrorAction.IgnoreAndContinue; OnSelectedActionChanged(); } }
    }

    public virtual bool IsWaitSelected
    {
        get => SelectedAction == StrategyLoadErrorAction.Wait;
        set { if (value) { SelectedAction = StrategyLoadErrorAction.Wait; OnSelectedActionChanged(); } }
    }

    public virtual bool IsAbortSelected
    {
        get => SelectedAction == StrategyLoadErrorAction.Abort;
        set { if (value) { SelectedAction = StrategyLoadErrorAction.Abort; OnSelectedActionChanged(); } }
    }

    [Command]
    public void CopyDetails()
    {
        // With a header, the clipboard text is the header, a blank line, then the message. An
        // empty or whitespace header gives the message alone.
        var text = string.IsNullOrWhiteSpace(StepHeader)
            ? ErrorMessage
            : StepHeader + Environment.NewLine + Environment.NewLine + ErrorMessage;

        try
        {
            // With copy: true the data is kept after the application exits. Any exception, for
            // example the clipboard being held by another process, only changes the button text.
            Clipboard.SetDataObject(text, copy: true);
            ShowCopyFeedback("Copied");
        }
        catch (Exception)
        {
            ShowCopyFeedback("Copy failed");
        }
    }

    private void ShowCopyFeedback(string message)
    {
        CopyButtonText = message;
        // Each call restarts a fresh two-second window, so repeated copies keep the feedback
        // visible until two seconds after the last one.
        _copyFeedbackTimer?.Stop();
        _copyFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _copyFeedbackTimer.Tick += CopyFeedbackTimer_Tick;
        _copyFeedbackTimer.Start();
    }

    private void CopyFeedbackTimer_Tick(object? sender, EventArgs e)
    {
        if (_copyFeedbackTimer != null)
        {
            _copyFeedbackTimer.Stop();
            _copyFeedbackTimer.Tick -= CopyFeedbackTimer_Tick;
            _copyFeedbackTimer = null;
        }

        CopyButtonText = CopyCaption;
    }

    public virtual string ErrorMessage { get; set; } = string.Empty;
    public virtual string StepHeader { get; set; } = string.Empty;
    public virtual StrategyLoadErrorAction SelectedAction { get; set; } = StrategyLoadErrorAction.Wait;
    public virtual int CountdownSeconds { get; set; }
    public virtual bool IsCountdownActive { get; set; }
    public virtual string CopyButtonText { get; set; } = "Copy";
    public virtual string CountdownText { get; set; } = string.Empty;
    public virtual double CountdownProgress { get; set; } = 1.0;
    public bool ClosedByCountdown { get; set; }

    public Action? CloseDialog { get; set; }

    public Action<string>? UpdateButtonCaption
    {
        get => _updateButtonCaption;
        set
        {
            _updateButtonCaption = value;
            // While a countdown runs, the next tick supplies the caption with its count, so the
            // setter pushes the plain caption only when no countdown is active.
            if (value != null && !IsCountdownActive)
            {
                value(ActionButtonCaption);
            }
        }
    }

    public void Initialize(string stepHeader, string errorMessage, StrategyLoadErrorAction? savedPreference, int countdownSeconds = 10)
    {
        StepHeader = stepHeader;
        ErrorMessage = errorMessage;
        // Clamped so the tick never divides by zero; a value of 0 or -5 becomes a one-second
        // countdown.
        _totalCountdownSeconds = Math.Max(1, countdownSeconds);
        // A missing preference falls back to Wait, which starts no countdown.
        SelectedAction = savedPreference ?? StrategyLoadErrorAction.Wait;

        if (SelectedAction == StrategyLoadErrorAction.IgnoreAndContinue)
        {
            StartCountdown();
        }
    }

    protected void OnSelectedActionChanged()
    {
        // Stopping first means that switching away from ignore cancels the countdown, and
        // switching back restarts it from the full length.
        StopCountdown();
        if (SelectedAction == StrategyLoadErrorAction.IgnoreAndContinue)
        {
            StartCountdown();
        }
    }

    private void StartCountdown()
    {
        CountdownSeconds = _totalCountdownSeconds;
        CountdownProgress = 1.0;
        IsCountdownActive = true;
        UpdateCountdownText();
        UpdateButtonCaptionText();

        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += CountdownTimer_Tick;
        _countdownTimer.Start();
    }

    public void StopCountdown()
    {
        if (_countdownTimer != null)
        {
            _countdownTimer.Stop();
            _countdownTimer.Tick -= CountdownTimer_Tick;
            _countdownTimer = null;
        }

        IsCountdownActive = false;
        CountdownText = string.Empty;
        UpdateButtonCaption?.Invoke(ActionButtonCaption);
    }

    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        CountdownSeconds--;
        // Example with 10 seconds: the first tick gives 9, progress 0.9, "Auto-continuing in 9
        // seconds..." and the caption "Ignore and Continue (9)". The tick that reaches 0 stops the
        // timer, restores the plain caption, sets ClosedByCountdown and closes the dialog.
        CountdownProgress = (double)CountdownSeconds / _totalCountdownSeconds;
        UpdateCountdownText();
        UpdateButtonCaptionText();

        if (CountdownSeconds <= 0)
        {
            StopCountdown();
            ClosedByCountdown = true;
            CloseDialog?.Invoke();
        }
    }

    private void UpdateCountdownText()
    {
        if (!IsCountdownActive)
        {
            CountdownText = string.Empty;
            return;
        }

        var action = SelectedAction switch
        {
            StrategyLoadErrorAction.IgnoreAndContinue => "Auto-continuing",
            StrategyLoadErrorAction.Abort => "Auto-aborting",
            StrategyLoadErrorAction.Wait => "Waiting",
            _ => "Executing"
        };
        // "second" is singular only when exactly 1 remains.
        CountdownText = $"{action} in {CountdownSeconds} second{(CountdownSeconds != 1 ? "s" : "")}...";
    }

    private void UpdateButtonCaptionText()
    {
        if (IsCountdownActive && CountdownSeconds > 0)
        {
            UpdateButtonCaption?.Invoke($"{ActionButtonCaption} ({CountdownSeconds})");
        }
        else
        {
            UpdateButtonCaption?.Invoke(ActionButtonCaption);
        }
    }

    /// <summary>
    /// Human-readable label for the currently selected action, used in log messages.
    /// </summary>
    public string SelectedActionLabel => SelectedAction switch
    {
        StrategyLoadErrorAction.IgnoreAndContinue => "Ignore Error and Continue",
        StrategyLoadErrorAction.Wait => "Wait for User Input",
        StrategyLoadErrorAction.Abort => "Abort Strategy Execution",
        _ => "Unknown"
    };
}
