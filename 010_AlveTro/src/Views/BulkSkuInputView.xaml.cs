using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for BulkSkuInputView.xaml
/// </summary>
public partial class BulkSkuInputView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public BulkSkuInputView()
    {
        InitializeComponent();
    }
}
