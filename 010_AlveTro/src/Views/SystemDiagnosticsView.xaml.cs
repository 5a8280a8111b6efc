/*
 * A user control whose code-behind does nothing but load its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class SystemDiagnosticsView : UserControl
{
    public SystemDiagnosticsView()
    {
        InitializeComponent();
    }
}
