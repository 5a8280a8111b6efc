using System.Windows;
using DevExpress.Xpf.Core;
using Microsoft.Extensions.DependencyInjection;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// Store / licence configuration dialog. It builds its StoreConfigurationViewModel (DataContext)
/// with the suggested store and vendor, and closes with the view model's DialogResult when the
/// view model calls CloseAction (Save, Cancel, Back to database selection). Once shown it lets the
/// view model validate and close by itself when every field is already filled and no problem
/// message was given.
/// </summary>
public partial class StoreConfigurationWindow : ThemedWindow
{
    public StoreConfigurationWindow(IServiceProvider serviceProvider, string message, string? suggestedStoreNumber = null, int suggestedVendorId = 0)
    {
        InitializeComponent();

        // A null store suggestion is left out, so the view model's own default (none) applies.
        object[] arguments = suggestedStoreNumber is null
            ? [suggestedVendorId]
            : [suggestedStoreNumber, suggestedVendorId];
        var viewModel = ActivatorUtilities.CreateInstance<StoreConfigurationViewModel>(serviceProvider, arguments);
        viewModel.ContextMessage = message;
        viewModel.CloseAction = () => DialogResult = viewModel.DialogResult;
        DataContext = viewModel;

        Loaded += async (_, _) =>
        {
            // The way back to database selection is offered only during startup.
            BackToDatabaseSelectionButton.Visibility = viewModel.IsStartupMode ? Visibility.Visible : Visibility.Collapsed;
            await viewModel.TryAutoValidateAndCloseAsync();
        };
    }
}
