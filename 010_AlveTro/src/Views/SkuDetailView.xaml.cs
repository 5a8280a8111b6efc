/*
 * Code-behind for SkuDetailView; its constructor only loads the layout declared in the matching
 * XAML.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;

namespace AlveTro.Views
{
    public partial class SkuDetailView : UserControl
    {
        public SkuDetailView()
        {
            InitializeComponent();
        }
    }
}
