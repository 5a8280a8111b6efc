/*
 * Represents one restore section as a checkbox whose reported state depends on visibility and
 * three-state mode. Initialize sets the section type, label and flags, and unchecks the option
 * when it is not available to restore. EnsureCheckState writes the raw state directly.
 */
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// A single selectable restore section (equipment, transactions, etc.) with check/enabled/visible state.
/// </summary>
public class BackupRestoreOptionViewModel : ViewModelBase
{
    /// <summary>
    /// Raw stored state; it can hold null, but only three-state mode exposes that.
    /// </summary>
    private bool? isChecked;
    public virtual string Content { get; set; } = string.Empty;

    public BackupRestoreOptionViewModel(ILogger<BackupRestoreOptionViewModel> logger)
    {

    }

    public void Initialize(BackupRestoreSectionType sectionType, string content, bool visible = true, bool ischecked = true, bool isThreeState = false, bool availableToRestore = true)
    {
        SectionType = sectionType;
        Content = content;
        IsChecked = ischecked;
        IsVisible = visible;
        IsThreeState = isThreeState;
        IsEnabled = availableToRestore;

        // An unavailable section is disabled and forced unchecked, even if ischecked was true.
        if (!availableToRestore)
        {
            IsChecked = false;
        }
    }

    public virtual bool? IsChecked
    {
        get
        {
            // A hidden option reads as false whatever is stored, so it never counts as selected.
            if (!IsVisible)
                return false;

            if (IsThreeState)
                return isChecked;

            if (isChecked == true)
                return true;

            return false;
        }

        set
        {
            // Outside three-state mode, null and false are both stored as false, so only true
            // stays checked.
            if (IsThreeState)
            {
                isChecked = value;
            }
            else
            {
                if (value == true)
                    isChecked = true;
                else
                    isChecked = false;
            }

            RaisePropertyChanged(nameof(IsChecked));
        }
    }
    public virtual bool IsEnabled { get; set; }
    public virtual bool IsThreeState { get; set; }
    public virtual bool IsVisible { get; set; }
    public virtual BackupRestoreSectionType SectionType { get; set; }

    /// <summary>
    /// Sets an explicit check state directly, bypassing the normalization applied by the IsChecked setter.
    /// </summary>
    public void EnsureCheckState(bool? checkState)
    {
        // Stores the value as given, including null outside three-state mode, where the getter
        // still reports false.
        isChecked = checkState;
        RaisePropertyChanged(nameof(IsChecked));
    }
}
