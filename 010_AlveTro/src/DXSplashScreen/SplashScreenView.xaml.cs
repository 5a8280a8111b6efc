/*
 * Code-behind for a splash window that, once loaded, uses the shared
 * DXSplashScreenViewModelEx.Current as its data context and sends its cancel button to that
 * instance's RequestCancel.
 */
using System.Windows;

namespace AlveTro.DXSplashScreen;

public partial class SplashScreenView : Window
{
    public SplashScreenView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DXSplashScreenViewModelEx.Current != null)
            {
                this.DataContext = DXSplashScreenViewModelEx.Current;
            }
        };
    }

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DXSplashScreenViewModelEx.Current?.RequestCancel();
    }
}
