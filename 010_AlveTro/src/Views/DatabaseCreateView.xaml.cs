using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for DatabaseCreateView.xaml
/// </summary>
public partial class DatabaseCreateView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public DatabaseCreateView()
    {
        InitializeComponent();
    }
}
