using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The DowngradeApplicationViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class DowngradeApplicationView : UserControl
{
    public DowngradeApplicationView()
    {
        InitializeComponent();
    }
}
