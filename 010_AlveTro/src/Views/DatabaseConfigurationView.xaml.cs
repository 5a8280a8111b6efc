using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for DatabaseConfigurationView.xaml
/// </summary>
public partial class DatabaseConfigurationView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public DatabaseConfigurationView()
    {
        InitializeComponent();
    }
}
