/*
 * Themed window whose code-behind only loads its XAML-defined content.
 */
using DevExpress.Xpf.Core;

namespace AlveTro.Views;

public partial class ConnectionsView : ThemedWindow
{
    public ConnectionsView()
    {
        InitializeComponent();
    }
}
