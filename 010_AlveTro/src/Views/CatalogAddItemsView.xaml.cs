using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for CatalogAddItemsView.xaml
/// </summary>
public partial class CatalogAddItemsView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public CatalogAddItemsView()
    {
        InitializeComponent();
    }
}
