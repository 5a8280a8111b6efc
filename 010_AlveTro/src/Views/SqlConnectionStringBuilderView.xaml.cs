/*
 * Code-behind for a WPF user control whose constructor only loads the layout defined in its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for SqlConnectionStringBuilderView.xaml
    /// </summary>
    public partial class SqlConnectionStringBuilderView : UserControl
    {
        public SqlConnectionStringBuilderView()
        {
            InitializeComponent();
        }
    }
}
