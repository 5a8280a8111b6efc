/*
 * Code-behind for ReplicateIssueFilesView; the constructor loads the XAML-declared content and the
 * class adds no further logic.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Core;
using AlveTro.ViewModels;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.LayoutControl;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using AccordionItem = DevExpress.Xpf.Accordion.AccordionItem;

namespace AlveTro.Views
{
    public partial class ReplicateIssueFilesView : UserControl
    {
        public ReplicateIssueFilesView()
        {
            // Creates the named elements declared in the markup and hooks up any handlers named
            // there.
            InitializeComponent();
        }
    }
}
