/*
 * Code-behind for a user control whose constructor only loads its paired XAML markup.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class LoadSavedSelectionView : UserControl
{
    public LoadSavedSelectionView()
    {
        this.InitializeComponent();
    }
}
