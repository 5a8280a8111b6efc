using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for StoreImportSelectorView.xaml
    /// </summary>
    public partial class StoreImportSelectorView : UserControl
    {
        public StoreImportSelectorView()
        {
            InitializeComponent();
        }
    }
}
