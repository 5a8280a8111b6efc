using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The GroupSkuDetailViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class GroupSkuDetailView : UserControl
{
    public GroupSkuDetailView()
    {
        InitializeComponent();
    }
}
