/*
 * A user control whose code-behind only loads its XAML markup.
 */
using System.Windows.Controls;

#nullable disable

namespace AlveTro.Views;

public partial class SubmitUserIssueResolvedView : UserControl
{
    public SubmitUserIssueResolvedView()
    {
        InitializeComponent();
    }
}
