using DevExpress.Xpf.Core;

namespace AlveTro.Views;

/// <summary>
/// The licence configuration dialog. LicenseConfigurationPresenter sets the
/// LicenseConfigurationViewModel as DataContext; the view model closes the window through the
/// CurrentWindowService declared in the markup.
/// </summary>
public partial class LicenseConfigurationWindow : ThemedWindow
{
    public LicenseConfigurationWindow()
    {
        InitializeComponent();
    }
}
