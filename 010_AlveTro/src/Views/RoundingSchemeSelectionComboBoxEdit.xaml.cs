/*
 * Code-behind for the RoundingSchemeSelectionComboBoxEdit user control; construction only loads
 * its XAML-defined content.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace AlveTro.Views
{
    public partial class RoundingSchemeSelectionComboBoxEdit : UserControl
    {
        public RoundingSchemeSelectionComboBoxEdit()
        {
            InitializeComponent();
        }
    }
}
