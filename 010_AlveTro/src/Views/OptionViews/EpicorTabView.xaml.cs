/*
 * Code-behind whose Open Store Manager click hands this view to OptionsStoreManagerLauncher,
 * closing the Options window before the match-up runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views.OptionViews;

public partial class EpicorTabView : UserControl
{
    public EpicorTabView()
    {
        InitializeComponent();
    }

    private void OpenStoreManager_Click(object sender, RoutedEventArgs e)
    {
        OptionsStoreManagerLauncher.CloseOptionsAndOpen(this);
    }
}
