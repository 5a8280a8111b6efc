/*
 * Keeps the chat scroller at the bottom by listening to the MessageAdded event of whichever
 * SupportChatPanelViewModel is the DataContext. The subscription is renewed on load and on a
 * DataContext change, and it is dropped on unload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlveTro.ViewModels.SupportChat;

namespace AlveTro.Views;

/// <summary>
/// Inline chat panel; when messages are appended, scrolls the message area to bottom.
/// </summary>
public partial class SupportChatPanelView : UserControl
{
    private SupportChatPanelViewModel? subscribed;

    public SupportChatPanelView()
    {
        InitializeComponent();
        DataContextChanged += (_, __) => Resubscribe();
        Unloaded += (_, __) => Unsubscribe();
        Loaded += (_, __) => Resubscribe();
    }

    private void Resubscribe()
    {
        // Detaching first stops a second handler from being added when both Loaded and
        // DataContextChanged run Resubscribe.
        Unsubscribe();
        subscribed = DataContext as SupportChatPanelViewModel;
        if (subscribed != null)
        {
            subscribed.MessageAdded += OnMessageAdded;
            ScrollToEnd();
        }
    }

    private void Unsubscribe()
    {
        if (subscribed != null)
            subscribed.MessageAdded -= OnMessageAdded;
        subscribed = null;
    }

    private void OnMessageAdded(object? sender, EventArgs e) => ScrollToEnd();

    /// <summary>
    /// Background priority puts the scroll after layout, so the newly added message is measured
    /// before the scroller moves to the end.
    /// </summary>
    private void ScrollToEnd() => Dispatcher.InvokeAsync(() => MessagesScroller.ScrollToEnd(), DispatcherPriority.Background);
}
