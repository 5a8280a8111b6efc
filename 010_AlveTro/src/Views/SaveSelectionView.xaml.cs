/*
 * Code-behind for SaveSelectionView; its constructor just loads the XAML-defined layout.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace AlveTro.Views
{
    public partial class SaveSelectionView : UserControl
    {
        public SaveSelectionView()
        {
            InitializeComponent();
        }
    }
}
