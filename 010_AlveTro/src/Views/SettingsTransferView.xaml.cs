/*
 * Code-behind for SettingsTransferView; the constructor loads the XAML-declared content and the
 * class adds no logic.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.LayoutControl;
using AccordionItem = DevExpress.Xpf.Accordion.AccordionItem;

namespace AlveTro.Views
{
    public partial class SettingsTransferView : UserControl
    {
        public SettingsTransferView()
        {
            // Builds the element tree from the markup.
            InitializeComponent();
        }
    }
}
