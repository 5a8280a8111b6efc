using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for ColumnPickerView.xaml
/// </summary>
public partial class ColumnPickerView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public ColumnPickerView()
    {
        InitializeComponent();
    }
}
