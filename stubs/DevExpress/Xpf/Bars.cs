// Compile-only stand-in for the DevExpress suite (DevExpress.Xpf.Bars), not DevExpress: only the names AlveTro's XAML and code use.
// Bar items are plain WPF content elements that hold what the XAML and code give them; nothing raises their events.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace DevExpress.Xpf.Bars
{
    public class ItemClickEventArgs : RoutedEventArgs
    {
        public BarItem Item { get; set; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class BarItemLink : FrameworkContentElement
    {
        public FrameworkElement LinkControl { get; set; }
    }

    public class BarSubItemLink : BarItemLink { }

    public abstract class BarItem : FrameworkContentElement
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(object), typeof(BarItem));
        public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(ImageSource), typeof(BarItem));
        public ImageSource Glyph { get => (ImageSource)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }

        public ObservableCollection<BarItemLink> Links { get; } = new();

        public event ItemClickEventHandler ItemClick { add { } remove { } }
    }

    public class BarButtonItem : BarItem { }

    public class BarCheckItem : BarItem
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(BarCheckItem),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    }

    public class BarStaticItem : BarItem { }

    public class BarEditItem : BarItem { }

    public class BarItemSeparator : BarItem { }

    public class BarLinkContainerItem : BarItem { }

    [ContentProperty(nameof(Items))]
    public class BarSubItem : BarItem
    {
        public ObservableCollection<BarItem> Items { get; } = new();
        public event EventHandler Popup { add { } remove { } }
    }

    public class BarDockInfo
    {
        public FrameworkElement Container { get; set; }
    }

    public class Bar : FrameworkContentElement
    {
        public static readonly DependencyProperty IsMainMenuProperty =
            DependencyProperty.Register(nameof(IsMainMenu), typeof(bool), typeof(Bar));
        public bool IsMainMenu { get => (bool)GetValue(IsMainMenuProperty); set => SetValue(IsMainMenuProperty, value); }

        public BarDockInfo DockInfo { get; } = new();
    }

    public interface IPopupControl { }

    [ContentProperty(nameof(Items))]
    public class PopupMenu : FrameworkContentElement, IPopupControl
    {
        public ObservableCollection<BarItem> Items { get; } = new();
    }

    public class BarManager : ContentControl
    {
        public ObservableCollection<BarItem> Items { get; } = new();
        public ObservableCollection<Bar> Bars { get; } = new();

        public static readonly DependencyProperty DXContextMenuProperty =
            DependencyProperty.RegisterAttached("DXContextMenu", typeof(IPopupControl), typeof(BarManager));
        public static IPopupControl GetDXContextMenu(UIElement element) => (IPopupControl)element.GetValue(DXContextMenuProperty);
        public static void SetDXContextMenu(UIElement element, IPopupControl value) => element.SetValue(DXContextMenuProperty, value);
    }

    public class RemoveAction : DependencyObject
    {
        public string ElementName { get; set; }
    }

    public abstract class ToolBarControlBase : ItemsControl { }

    public class ToolBarControl : ToolBarControlBase { }

    public class MainMenuControl : ToolBarControlBase { }
}
