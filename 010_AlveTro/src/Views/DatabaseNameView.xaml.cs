using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for DatabaseNameView.xaml
/// </summary>
public partial class DatabaseNameView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public DatabaseNameView()
    {
        InitializeComponent();
    }
}
