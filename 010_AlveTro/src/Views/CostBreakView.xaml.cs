using System.Windows.Controls;

namespace AlveTro.Views
{
	/// <summary>
	/// Interaction logic for CostBreakView.xaml
	/// </summary>
	public partial class CostBreakView : UserControl
	{
		/// <summary>
		/// Loads the markup for this view; the constructor holds no other logic.
		/// </summary>
		public CostBreakView()
		{
			this.InitializeComponent();
		}
	}
}
