/*
 * Code-behind for the RoundingSchemeCheck user control, which only loads its XAML layout.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace AlveTro.Views
{
    public partial class RoundingSchemeCheck : UserControl
    {
        public RoundingSchemeCheck()
        {
            InitializeComponent();
        }
    }
}
