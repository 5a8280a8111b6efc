/*
 * Code-behind for a user control that does nothing beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class ObriToAssessmentView : UserControl
{
    public ObriToAssessmentView()
    {
        InitializeComponent();
    }
}
