using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for CatalogLookupView.xaml
    /// </summary>
    public partial class CatalogLookupView : UserControl
    {
        /// <summary>
        /// Loads the markup for this view; the constructor holds no other logic.
        /// </summary>
        public CatalogLookupView()
        {
            InitializeComponent();
        }
    }
}
