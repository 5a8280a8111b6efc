/*
 * Code-behind for an options tab that only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views.OptionViews
{
    public partial class Mi9TabView : UserControl
    {
        public Mi9TabView()
        {
            InitializeComponent();
        }
    }
}
