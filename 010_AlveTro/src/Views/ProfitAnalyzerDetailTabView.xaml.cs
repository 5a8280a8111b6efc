/*
 * Code-behind for ProfitAnalyzerDetailTabView; construction only loads its XAML-defined content,
 * and the class adds no logic of its own.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AlveTro.ViewModels;
using DevExpress.Xpf.LayoutControl;

namespace AlveTro.Views
{
    public partial class ProfitAnalyzerDetailTabView : UserControl
    {
        public ProfitAnalyzerDetailTabView()
        {
            InitializeComponent();
        }
    }
}
