/*
 * Code-behind whose constructor builds the control from its XAML.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class AiResultView : UserControl
{
    public AiResultView()
    {
        InitializeComponent();
    }
}
