// Compile-only stand-in for the DevExpress suite (DevExpress.Xpf.LayoutControl), not DevExpress: only the names AlveTro's XAML and code use.
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.LayoutControl
{
    public class GroupBox : HeaderedContentControl
    {
        public static readonly DependencyProperty TitleVisibilityProperty =
            DependencyProperty.Register(nameof(TitleVisibility), typeof(Visibility), typeof(GroupBox));
        public Visibility TitleVisibility { get => (Visibility)GetValue(TitleVisibilityProperty); set => SetValue(TitleVisibilityProperty, value); }
    }

    public class LayoutGroup : StackPanel
    {
        public static readonly DependencyProperty PaddingProperty =
            DependencyProperty.Register(nameof(Padding), typeof(Thickness), typeof(LayoutGroup));
        /// <summary>
        /// StackPanel ignores this Padding; DevExpress applies it.
        /// </summary>
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    }

    public class LayoutControl : LayoutGroup { }
}
