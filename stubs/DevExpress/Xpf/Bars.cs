// Compile-only stand-in for the DevExpress suite (DevExpress.Xpf.Bars), not DevExpress: only the names AlveTro's XAML and code use.
// Bar items are plain WPF content elements that hold what the XAML and code give them; nothing raises their events.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;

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

        public static readonly DependencyProperty BarItemNameProperty =
            DependencyProperty.Register(nameof(BarItemName), typeof(string), typeof(BarItemLink));
        public string BarItemName { get => (string)GetValue(BarItemNameProperty); set => SetValue(BarItemNameProperty, value); }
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

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BarItem));
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(BarItem));
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(BarItem), new PropertyMetadata(true));
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(nameof(Hint), typeof(object), typeof(BarItem));
        public object Hint { get => GetValue(HintProperty); set => SetValue(HintProperty, value); }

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

    public class BarEditItem : BarItem
    {
        public static readonly DependencyProperty EditValueProperty =
            DependencyProperty.Register(nameof(EditValue), typeof(object), typeof(BarEditItem),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object EditValue { get => GetValue(EditValueProperty); set => SetValue(EditValueProperty, value); }

        public static readonly DependencyProperty EditSettingsProperty =
            DependencyProperty.Register(nameof(EditSettings), typeof(BaseEditSettings), typeof(BarEditItem));
        public BaseEditSettings EditSettings { get => (BaseEditSettings)GetValue(EditSettingsProperty); set => SetValue(EditSettingsProperty, value); }

        public static readonly DependencyProperty EditWidthProperty =
            DependencyProperty.Register(nameof(EditWidth), typeof(double), typeof(BarEditItem), new PropertyMetadata(double.NaN));
        public double EditWidth { get => (double)GetValue(EditWidthProperty); set => SetValue(EditWidthProperty, value); }

        public event EditValueChangedEventHandler EditValueChanged { add { } remove { } }
    }

    public class BarItemSeparator : BarItem { }

    public class BarLinkContainerItem : BarItem
    {
        public static readonly DependencyProperty ItemLinksSourceProperty =
            DependencyProperty.Register(nameof(ItemLinksSource), typeof(IEnumerable), typeof(BarLinkContainerItem));
        public IEnumerable ItemLinksSource { get => (IEnumerable)GetValue(ItemLinksSourceProperty); set => SetValue(ItemLinksSourceProperty, value); }

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(BarLinkContainerItem));
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
    }

    [ContentProperty(nameof(Items))]
    public class BarSubItem : BarItem
    {
        public ObservableCollection<BarItem> Items { get; } = new();
        public event EventHandler Popup { add { } remove { } }

        public static readonly DependencyProperty ItemLinksSourceProperty =
            DependencyProperty.Register(nameof(ItemLinksSource), typeof(IEnumerable), typeof(BarSubItem));
        public IEnumerable ItemLinksSource { get => (IEnumerable)GetValue(ItemLinksSourceProperty); set => SetValue(ItemLinksSourceProperty, value); }

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(BarSubItem));
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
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

        public ObservableCollection<BarItemLink> ItemLinks { get; } = new();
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
