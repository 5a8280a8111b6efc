/*
 * Links a StrategyLoadErrorViewModel to the window that hosts this control. When the control
 * loads, it gives the view model a delegate that closes that window. If a button whose text starts
 * with "Accept and Continue" exists in the window's visual tree, it also gives a delegate that
 * rewrites that button's caption. Both delegates go through the dispatcher, so the view model may
 * call them from other threads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlveTro.ViewModels;

namespace AlveTro.Views;

public partial class StrategyLoadErrorView : UserControl
{
    public StrategyLoadErrorView()
    {
        InitializeComponent();
        // The window is looked up on Loaded because Window.GetWindow returns null until the
        // control sits in a window's tree.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Wire up the CloseDialog action once we have a window reference
        if (DataContext is StrategyLoadErrorViewModel vm)
        {
            Window? window = Window.GetWindow(this);
            if (window is not null)
            {
                vm.CloseDialog = () => window.Dispatcher.Invoke(() => window.Close());

            // Find the "Accept and Continue" button in the dialog service surface buttons
                Button? dialogButton = FindDialogButton(window);
                if (dialogButton is not null)
                {
                    vm.UpdateButtonCaption = caption => dialogButton.Dispatcher.Invoke(() => dialogButton.Content = caption);
                }
            }
        }
    }

    private static Button? FindDialogButton(DependencyObject parent)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            // This is a depth-first search, and the first match in tree order wins. A button whose
            // content is not a string never matches.
            if (child is Button btn && btn.Content is string content && content.StartsWith("Accept and Continue"))
                return btn;
            Button? result = FindDialogButton(child);
            if (result is not null)
                return result;
        }
        return null;
    }
}
