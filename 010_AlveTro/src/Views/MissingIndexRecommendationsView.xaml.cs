/*
 * Code-behind that only loads this user control's XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class MissingIndexRecommendationsView : UserControl
{
    public MissingIndexRecommendationsView()
    {
        InitializeComponent();
    }
}
