/*
 * Code-behind for an options tab that only runs InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views.OptionViews;

public partial class TorlaTecTabView : UserControl
{
    public TorlaTecTabView()
    {
        InitializeComponent();
    }
}
