/*
 * Code-behind for an options tab user control that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using AlveTro.ViewModels.OptionViewModels;

namespace AlveTro.Views.OptionViews;

public partial class VelleRexTabView : UserControl
{
    public VelleRexTabView()
    {
        InitializeComponent();
    }
}
