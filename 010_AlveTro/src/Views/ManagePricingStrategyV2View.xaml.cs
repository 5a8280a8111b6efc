/*
 * Code-behind for a user control whose constructor only loads the paired XAML; nothing else runs
 * here.
 */
using DevExpress.Xpf.Core;
using AlveTro.ViewModels;
using DevExpress.Data;
using DevExpress.Xpf.Grid;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class ManagePricingStrategyV2View : UserControl
{
    public ManagePricingStrategyV2View()
    {
        this.InitializeComponent();
    }
}
