/*
 * Code-behind for an options view that only runs InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Editors;

namespace AlveTro.Views.OptionViews
{
    public partial class Options_NCRCounterPoint
    {
        public Options_NCRCounterPoint() { InitializeComponent(); }
    }
}
