namespace AlveTro.Views;
using System.Windows.Controls;

/// <summary>
/// Interaction logic for BinLabelSelectionView.xaml
/// </summary>
public partial class BinLabelSelectionView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; this view has no code-behind logic.
    /// </summary>
    public BinLabelSelectionView()
    {
        InitializeComponent();
    }
}
