/*
 * Code-behind for RestoreStrategyFromCloudView; its constructor only loads the XAML-defined
 * content.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace AlveTro.Views
{
    public partial class RestoreStrategyFromCloudView : UserControl
    {
        public RestoreStrategyFromCloudView()
        {
            InitializeComponent();
        }
    }
}
