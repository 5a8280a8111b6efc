/*
 * User control code-behind whose only work is loading the paired XAML in the constructor; behavior
 * lives in markup.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for PosImportFailureView.xaml
    /// </summary>
    public partial class PosImportFailureView : UserControl
    {
        public PosImportFailureView()
        {
            this.InitializeComponent();
        }
    }
}
