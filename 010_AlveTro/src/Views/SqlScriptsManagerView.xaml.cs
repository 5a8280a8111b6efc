/*
 * WPF user control code-behind that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace AlveTro.Views
{
    public partial class SqlScriptsManagerView : UserControl
    {
        public SqlScriptsManagerView()
        {
            InitializeComponent();
        }
    }
}
