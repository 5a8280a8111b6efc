using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for StopServiceForUpdateView.xaml
    /// </summary>
    public partial class StopServiceForUpdateView : UserControl
    {
        public StopServiceForUpdateView()
        {
            InitializeComponent();
        }
    }
}
