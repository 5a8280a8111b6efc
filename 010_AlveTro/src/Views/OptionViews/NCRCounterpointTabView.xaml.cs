/*
 * Code-behind whose Open Store Manager click passes this view to OptionsStoreManagerLauncher, so
 * the Options window closes before the store match-up begins.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views.OptionViews;

public partial class NCRCounterpointTabView : UserControl
{
    public NCRCounterpointTabView()
    {
        InitializeComponent();
    }

    private void OpenStoreManager_Click(object sender, RoutedEventArgs e)
    {
        OptionsStoreManagerLauncher.CloseOptionsAndOpen(this);
    }
}
