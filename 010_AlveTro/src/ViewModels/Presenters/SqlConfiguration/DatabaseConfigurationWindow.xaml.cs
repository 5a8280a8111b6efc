/*
 * Themed window whose markup content is loaded by InitializeComponent.
 */
using DevExpress.Xpf.Core;

namespace AlveTro.ViewModels.Presenters.SqlConfiguration;

public partial class DatabaseConfigurationWindow : ThemedWindow
{
    public DatabaseConfigurationWindow() => InitializeComponent();
}
