using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for SQLServiceView.xaml
    /// </summary>
    public partial class SQLServiceView : UserControl
    {
        public SQLServiceView()
        {
            // Builds the XAML-declared controls; this view has no extra logic.
            InitializeComponent();
        }
    }
}
