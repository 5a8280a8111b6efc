/*
 * Code-behind that only loads this view's XAML through InitializeComponent.
 */
using System.Windows;
using DevExpress.Xpf.Editors;

namespace AlveTro.Views.OptionViews
{
    public partial class OptionStoreInformationView
    {
        public OptionStoreInformationView() { InitializeComponent(); }
    }
}
