/*
 * Code-behind for a user control; nothing runs here beyond loading the paired XAML when an
 * instance is constructed.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for PricingEquationView.xaml
    /// </summary>
    public partial class PricingEquationView : UserControl
    {
        public PricingEquationView()
        {
            this.InitializeComponent();
        }
    }
}
