using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for store view
/// </summary>
public partial class StoreManagerView : UserControl
{
    public StoreManagerView()
    {
        InitializeComponent();
    }
}
