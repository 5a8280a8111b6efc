using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for DataAgingView.xaml
/// </summary>
public partial class DataAgingView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public DataAgingView()
    {
        InitializeComponent();
    }
}
