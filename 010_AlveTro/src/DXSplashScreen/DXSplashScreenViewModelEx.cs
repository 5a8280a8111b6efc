/*
 * Extends the DevExpress splash-screen view model with a maximum progress, a sub-status line and
 * cancel support, and publishes itself through the static Current property from its constructor,
 * so the most recently created instance wins. Callers drive determinate progress through
 * SetSplashScreenProgress, which switches off indeterminate mode. Reset returns every added
 * setting to its default, cancel state and callback included. ResetProgressOnly keeps AllowCancel,
 * CancelPending and CancelAction. Cancel and RequestCancel both only invoke CancelAction when one
 * is set, and Close only raises OnCloseClicked.
 */
using DevExpress.Mvvm;
using System;

namespace AlveTro.DXSplashScreen;

public class DXSplashScreenViewModelEx : DXSplashScreenViewModel
{
    private double _maxProgress;
    private string _subStatus;
    private bool _allowCancel;
    private bool _cancelPending;

    /// <summary>
    /// Overwritten by each constructor call; SplashScreenView binds to whatever instance this holds
    /// when the window loads.
    /// </summary>
    internal static DXSplashScreenViewModelEx Current { get; private set; }

    public DXSplashScreenViewModelEx()
    {
        Current = this;
    }

    public event EventHandler OnCloseClicked;

    public virtual double MaxProgress
    {
        get => _maxProgress;
        set
        {
            _maxProgress = value;
            RaisePropertiesChanged("MaxProgress");
        }
    }

    public virtual string SubStatus
    {
        get => _subStatus;
        set
        {
            _subStatus = value;
            RaisePropertiesChanged("SubStatus");
        }
    }

    public virtual bool AllowCancel
    {
        get => _allowCancel;
        set
        {
            _allowCancel = value;
            RaisePropertiesChanged("AllowCancel");
        }
    }

    public virtual bool CancelPending
    {
        get => _cancelPending;
        set
        {
            _cancelPending = value;
            RaisePropertiesChanged("CancelPending");
        }
    }

    /// <summary>
    /// Cleared by Reset but not by ResetProgressOnly, so a callback survives progress resets.
    /// </summary>
    public Action CancelAction { get; set; }

    public void Close()
    {
        OnCloseClicked?.Invoke(this, EventArgs.Empty);
    }

    public void Cancel()
    {
        RequestCancel();
    }

    public void RequestCancel()
    {
        CancelAction?.Invoke();
    }

    public void Reset()
    {
        IsIndeterminate = true;
        MaxProgress = 100;
        Progress = 0;
        SubStatus = null;
        AllowCancel = false;
        CancelPending = false;
        CancelAction = null;
    }

    public void ResetProgressOnly()
    {
        IsIndeterminate = true;
        MaxProgress = 100;
        Progress = 0;
        SubStatus = null;
    }

    public void SetSplashScreenProgress(double progress, double maxProgress)
    {
        IsIndeterminate = false;
        MaxProgress = maxProgress;
        Progress = progress;
        Progress = progress;
        RaisePropertiesChanged("Progress", "MaxProgress");
    }

    public void WindowContentRendered()
    {
    }
}
