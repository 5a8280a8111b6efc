using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for DatabaseNameGeneratorView.xaml
/// </summary>
public partial class DatabaseNameGeneratorView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public DatabaseNameGeneratorView()
    {
        InitializeComponent();
    }
}
