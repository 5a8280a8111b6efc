/*
 * Code-behind for ProfitAnalyzerView with no behaviour written in C#; what it shows and does is
 * declared in its XAML.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Core;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using AlveTro.ViewModels;
using DevExpress.Xpf.Editors;
using AccordionItem = DevExpress.Xpf.Accordion.AccordionItem;

namespace AlveTro.Views
{
    public partial class ProfitAnalyzerView : UserControl
    {
        public ProfitAnalyzerView()
        {
            // Builds the visual tree from the markup before the control is used.
            InitializeComponent();
        }
    }
}
