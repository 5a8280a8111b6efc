/*
 * Code-behind for SelectIssueToConfirmView; all its content comes from the XAML that the
 * constructor loads.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Core;
using AccordionItem = DevExpress.Xpf.Accordion.AccordionItem;

namespace AlveTro.Views
{
    public partial class SelectIssueToConfirmView : UserControl
    {
        public SelectIssueToConfirmView()
        {
            InitializeComponent();
        }
    }
}
