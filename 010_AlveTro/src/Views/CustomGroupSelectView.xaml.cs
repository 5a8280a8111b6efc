using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for CustomGroupSelectView.xaml
/// </summary>
public partial class CustomGroupSelectView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public CustomGroupSelectView()
    {
        InitializeComponent();
    }
}
