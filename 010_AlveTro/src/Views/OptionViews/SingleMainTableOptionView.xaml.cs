/*
 * Code-behind for an options view that runs InitializeComponent and nothing else. Everything the
 * view shows comes from the XAML that this call loads, and the class adds no handlers or state.
 */
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using AlveTro.ViewModels;
using Microsoft.Data.SqlClient;
using System.Security.Policy;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using DevExpress.Mvvm;
using AlveTro.Data;
using DevExpress.XtraPrinting;
using System.Runtime.InteropServices.ComTypes;

namespace AlveTro.Views.OptionViews;

public partial class SingleMainTableOptionView : UserControl
{
    public SingleMainTableOptionView()
    {
        InitializeComponent();
        
    }

    
}
