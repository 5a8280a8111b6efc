/*
 * Code-behind whose constructor builds the control from its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class AuthorizationView : UserControl
{
    public AuthorizationView()
    {
        InitializeComponent();
    }
}
