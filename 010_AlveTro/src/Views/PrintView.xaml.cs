/*
 * Code-behind for PrintView; its constructor only builds the layout declared in the matching XAML.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AlveTro.ViewModels;
using DevExpress.Xpf.Core;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System.Printing;

namespace AlveTro.Views
{
    public partial class PrintView : UserControl
    {
        public PrintView()
        {
            // Creates the elements declared in the markup.
            InitializeComponent();
        }
    }
}
