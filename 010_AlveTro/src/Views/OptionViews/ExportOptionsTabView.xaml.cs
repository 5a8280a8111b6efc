/*
 * Code-behind that only loads the tab's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace AlveTro.Views.OptionViews;

public partial class ExportOptionsTabView : UserControl
{
    public ExportOptionsTabView()
    {
        InitializeComponent();
    }
}
