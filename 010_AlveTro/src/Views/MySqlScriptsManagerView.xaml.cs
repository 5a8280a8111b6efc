/*
 * User control code-behind with no members beyond a constructor that builds the elements declared
 * in the paired XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for MySqlScriptsManagerView.xaml
    /// </summary>
    public partial class MySqlScriptsManagerView : UserControl
    {
        public MySqlScriptsManagerView()
        {
            this.InitializeComponent();
        }
    }
}
