/*
 * Scrolls the comment list to its end whenever the SupportIssuesViewModel raises CommentsLoaded.
 * It also turns clicks on issue rows into SelectedIssue. On each DataContext change the handler
 * moves from the old view model to the new one, so only the current one is hooked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlveTro.Common.Models.DTO;
using AlveTro.ViewModels;

namespace AlveTro.Views;

public partial class SupportIssuesView : UserControl
{
    public SupportIssuesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops it from scrolling this view after it has been
        // replaced.
        if (e.OldValue is SupportIssuesViewModel oldVm)
            oldVm.CommentsLoaded -= ScrollCommentsToBottom;
        if (e.NewValue is SupportIssuesViewModel newVm)
            newVm.CommentsLoaded += ScrollCommentsToBottom;
    }

    private void ScrollCommentsToBottom()
    {
        MessagesScroller?.ScrollToEnd();
    }

    private void IssueItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is OpenIssueOption option)
        {
            // Clicks are ignored unless the DataContext is a SupportIssuesViewModel.
            if (DataContext is SupportIssuesViewModel vm)
                vm.SelectedIssue = option;
        }
    }
}
