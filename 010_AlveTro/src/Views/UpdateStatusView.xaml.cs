/*
 * Code-behind for a user control that does nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class UpdateStatusView : UserControl
{
    public UpdateStatusView()
    {
        InitializeComponent();
    }
}
