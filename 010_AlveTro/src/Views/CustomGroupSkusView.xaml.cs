using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for CustomGroupSkusView.xaml
/// </summary>
public partial class CustomGroupSkusView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public CustomGroupSkusView()
    {
        InitializeComponent();
    }
}
