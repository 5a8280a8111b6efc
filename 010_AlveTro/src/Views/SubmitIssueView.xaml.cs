/*
 * Turns clicks on contact rows into a selection on a SubmitIssueViewModel. Each handler reads the
 * IssueContactOption from the element that raised the event and assigns it to SelectedContact.
 * Nothing happens if either data context is of another type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlveTro.Common.Models.DTO;
using AlveTro.ViewModels;

namespace AlveTro.Views;

public partial class SubmitIssueView : UserControl
{
    public SubmitIssueView()
    {
        InitializeComponent();
    }

    private void ContactItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is IssueContactOption option)
        {
            if (DataContext is SubmitIssueViewModel vm)
                vm.SelectedContact = option;
        }
    }

    // Auto-select primary contact when the checkbox is checked and nothing is selected
    private void ContactCheckBox_AutoSelectPrimary(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is IssueContactOption option)
        {
            // A contact that is already selected is kept, so checking a box only fills an empty
            // selection.
            if (DataContext is SubmitIssueViewModel vm && vm.SelectedContact is null)
                vm.SelectedContact = option;
        }
    }
}
