using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for StoreNumberMatchUpView.xaml
    /// </summary>
    public partial class StoreNumberMatchUpView : UserControl
    {
        public StoreNumberMatchUpView()
        {
            InitializeComponent();
        }
    }
}
