/*
 * Code-behind for an options view that only loads its XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Editors;

namespace AlveTro.Views.OptionViews
{
    public partial class StoreInformationView
    {
        public StoreInformationView()
        {
            InitializeComponent();
        }
    }
}
