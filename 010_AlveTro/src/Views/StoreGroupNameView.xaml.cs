using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for StoreGroupNameView.xaml
    /// </summary>
    public partial class StoreGroupNameView : UserControl
    {
        public StoreGroupNameView()
        {
            InitializeComponent();
        }
    }
}
