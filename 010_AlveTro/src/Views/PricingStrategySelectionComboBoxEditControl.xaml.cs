/*
 * User control code-behind with no fields or handlers; constructing an instance only loads its
 * XAML, which holds all of its elements and bindings.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for PricingStrategySelectionComboBoxEditControl.xaml
    /// </summary>
    public partial class PricingStrategySelectionComboBoxEditControl : UserControl
    {
        public PricingStrategySelectionComboBoxEditControl()
        {
            this.InitializeComponent();
        }
    }
}
