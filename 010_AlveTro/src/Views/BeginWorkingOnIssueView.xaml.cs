/*
 * Code-behind for a WPF user control that builds itself from XAML. It provides a DevExpress grid
 * focused-row-changed handler that takes no action.
 */
using DevExpress.Xpf.Core;
using AlveTro.Extensions;
using AlveTro.Models;
using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for BeginWorkingOnIssueView.xaml
/// </summary>
public partial class BeginWorkingOnIssueView : UserControl
{
    public BeginWorkingOnIssueView()
    {
        InitializeComponent();
    }

    void OnFocusedRowChanged(object sender, DevExpress.Xpf.Grid.FocusedRowChangedEventArgs e)
    {
    }
}
