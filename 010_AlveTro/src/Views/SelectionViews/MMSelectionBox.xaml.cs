/*
 * Code-behind for a selection user control that loads its XAML and has a preview mouse-down
 * handler which leaves the event unhandled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlveTro.Views.SelectionViews;

public partial class MMSelectionBox : UserControl
{
    public MMSelectionBox()
    {
        InitializeComponent();
    }

    private void ListBoxEdit_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
    }
}
