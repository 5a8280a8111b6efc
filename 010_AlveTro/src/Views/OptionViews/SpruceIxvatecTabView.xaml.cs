/*
 * Code-behind whose Open Store Manager handler hands this view to OptionsStoreManagerLauncher,
 * which closes the Options window before the match-up starts.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views.OptionViews;

public partial class SpruceIxvatecTabView : UserControl
{
    public SpruceIxvatecTabView()
    {
        InitializeComponent();
    }

    private void OpenStoreManager_Click(object sender, RoutedEventArgs e)
    {
        OptionsStoreManagerLauncher.CloseOptionsAndOpen(this);
    }
}
