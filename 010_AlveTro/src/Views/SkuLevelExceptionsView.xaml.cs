/*
 * Code-behind for a WPF user control that loads its XAML; its combo box selection-changed handler
 * has an empty body.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for SkuLevelExceptionsView.xaml
/// </summary>
public partial class SkuLevelExceptionsView : UserControl
{
    public SkuLevelExceptionsView()
    {
        InitializeComponent();
    }

    private void ComboBoxEdit_SelectedIndexChanged(object sender, System.Windows.RoutedEventArgs e)
    {
    }
}
