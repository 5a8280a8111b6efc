/*
 * User control whose code-behind only initializes the components declared in its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class DatabaseConfigurationTab_SqlInstallView : UserControl
{
    public DatabaseConfigurationTab_SqlInstallView()
    {
        InitializeComponent();
    }
}
