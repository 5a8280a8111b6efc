using DevExpress.Mvvm;
using System.Collections;

namespace AlveTro.ViewModels.OptionViewModels.Base;

/// <summary>
/// Base for option tab ViewModels. Every tab shares the same visibility,
/// busy-state and dirty-tracking surface.
/// </summary>
public class OptionsTabViewModelBase : ViewModelBase, IOptionsTabTab
{
    private bool isDirty;
    protected bool _isLoading;

    public event EventHandler? OnIsDirty;

    public virtual bool IsDirty
    {
        get => isDirty;
        // The event and PropertyChanged fire on every assignment, even when the value is
        // unchanged, so listeners must handle repeated false or true.
        set
        {
            isDirty = value;
            OnIsDirty?.Invoke(this, EventArgs.Empty);

            RaisePropertyChanged(nameof(IsDirty));
        }
    }

    public virtual bool TabIsVisible { get; set; }

    public virtual bool IsBusy { get; set; }

    public virtual string TabHeader { get; set; } = string.Empty;

    public virtual bool IsTabEnabled { get; set; } = true;

    /// <summary>
    /// Set when the Selection Boxes list needs rebuilding on apply.
    /// </summary>
    public virtual bool RequiresSelectionBoxRebuild { get; set; }

    /// <summary>
    /// Set when the vendor keying list needs rebuilding on apply.
    /// </summary>
    public virtual bool RequiresVendorKeyingRebuild { get; set; }

    /// <summary>
    /// Main Table tab view model.
    /// </summary>
    public virtual SingleMainTableOptionViewModel? SingleMainTableOption { get; set; }

    /// <summary>
    /// True when the Main Table tab has a pending mode change.
    /// </summary>
    public bool RequiresMainTableRebuild => SingleMainTableOption?.HasPendingModeChange ?? false;

    /// <summary>
    /// Tabs have no child items by default; derived tabs can override this to supply them.
    /// </summary>
    public virtual IEnumerable? Children => null;
}
