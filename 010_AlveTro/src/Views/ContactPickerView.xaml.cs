using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for ContactPickerView.xaml
/// </summary>
public partial class ContactPickerView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public ContactPickerView()
    {
        InitializeComponent();
    }
}
