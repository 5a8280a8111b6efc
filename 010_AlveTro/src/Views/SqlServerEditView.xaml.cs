using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for SqlServerEditView.xaml
    /// </summary>
    public partial class SqlServerEditView : UserControl
    {
        public SqlServerEditView()
        {
            // Builds the controls declared in the XAML before any binding takes effect.
            InitializeComponent();
        }
    }
}
