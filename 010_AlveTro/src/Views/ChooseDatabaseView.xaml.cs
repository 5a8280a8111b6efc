using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for ChooseDatabaseView.xaml
/// </summary>
public partial class ChooseDatabaseView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public ChooseDatabaseView()
    {
        InitializeComponent();
    }
}
