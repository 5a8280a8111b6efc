/*
 * Code-behind for a selection user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views.SelectionViews;

public partial class MMPriceSelectionBox : UserControl
{
    public MMPriceSelectionBox()
    {
        InitializeComponent();
    }
}
