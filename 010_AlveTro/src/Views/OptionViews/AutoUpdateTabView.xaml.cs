/*
 * Code-behind for an options tab control that only loads its XAML markup.
 */
using System.Windows.Controls;

using AlveTro.ViewModels.OptionViewModels;

namespace AlveTro.Views.OptionViews;

public partial class AutoUpdateTabView : UserControl
{
    public AutoUpdateTabView()
    {
        InitializeComponent();
    }
}
