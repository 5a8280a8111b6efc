/*
 * WPF user control that loads its XAML and shows the executing assembly's version.
 */
using System.Reflection;
using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for StartupView.xaml
/// </summary>
public partial class StartupView : UserControl
{
    public StartupView()
    {
        InitializeComponent();

        var version = Assembly
            .GetExecutingAssembly()
            .GetName()
            .Version!;

        AppVersion.Text = $"Version: {version.Major}.{version.Minor}.{version.Build}";
    }
}
