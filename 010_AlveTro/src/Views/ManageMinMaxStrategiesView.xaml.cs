/*
 * Code-behind for a user control; its content and behavior come from the XAML markup it loads.
 */
using DevExpress.Xpf.Core;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class ManageMinMaxStrategiesView : UserControl
{
    public ManageMinMaxStrategiesView()
    {
        this.InitializeComponent();
    }
}
