/*
 * Code-behind for RoundingEditView; its constructor loads the layout and named elements declared
 * in the matching XAML.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.TreeList;
using DevExpress.Xpf.Core;
using AlveTro.ViewModels;

namespace AlveTro.Views
{
    public partial class RoundingEditView : UserControl
    {
        public RoundingEditView()
        {
            // Must run before any named element is accessed.
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
