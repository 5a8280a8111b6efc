using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for StoreDeleteReasonView.xaml
    /// </summary>
    public partial class StoreDeleteReasonView : UserControl
    {
        public StoreDeleteReasonView()
        {
            InitializeComponent();
        }
    }
}
