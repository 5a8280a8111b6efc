/*
 * Code-behind for QuickIssueSubmitView that only loads its XAML layout.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;

namespace AlveTro.Views
{
    public partial class QuickIssueSubmitView : UserControl
    {
        public QuickIssueSubmitView()
        {
            InitializeComponent();
        }
    }
}
