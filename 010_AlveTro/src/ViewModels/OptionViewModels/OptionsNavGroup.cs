/*
 * Groups option tabs under one header. The group is visible when any child is visible.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.ViewModels.OptionViewModels.Base;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// Option tab navigation group.
/// </summary>
public class OptionsNavGroup : INotifyPropertyChanged
{
    public string TabHeader { get; set; } = string.Empty;
    public ObservableCollection<OptionsTabViewModelBase> Children { get; set; } = new();

    public bool TabIsVisible
    {
        get => Children.Any(c => c.TabIsVisible);
        // Assigned values are discarded; the getter alone decides visibility.
        set { } // Visibility is computed from children
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The group does not watch its children, so callers must call this after changing a child's
    /// visibility.
    /// </summary>
    public void RefreshVisibility()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TabIsVisible)));
    }
}
