using System.Windows.Controls;

namespace AlveTro.Views.ColumnViews;

/// <summary>
/// Interaction logic for Mi9MainRetailItemView.xaml
/// </summary>
public partial class Mi9MainRetailItemView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public Mi9MainRetailItemView()
    {
        InitializeComponent();
    }
}
