/*
 * Code-behind for RoundingSelectView that only loads its XAML layout.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;

namespace AlveTro.Views
{
    public partial class RoundingSelectView : UserControl
    {
        public RoundingSelectView()
        {
            InitializeComponent();
        }
    }
}
