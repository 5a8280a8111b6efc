using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlveTro.Controls;

/// <summary>
/// Reusable header banner for top-level workspace tabs. Provides an optional flat color wash
/// and an optional back button.
///
/// The banner ships two properties that control its colors:
///
///   <c>Accent</c> — solid color for the top-bar wash. Drop a brand blue / purple / amber
///   here to give a top-level workspace its own identity while everything below stays
///   neutral. Empty or unparseable values fall back to the default accent.
///
///   <c>SubTitleForeground</c> — brush for the small breadcrumb-style label above the big
///   title. Empty or unparseable values fall back to the default label color.
/// </summary>
public partial class SectionBanner : UserControl
{
    /// <summary>
    /// Title renders in the lower row in large type, below the subtitle label, even though it is
    /// declared first.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(SectionBanner),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// SubTitle renders in the upper row as the small breadcrumb label above the title.
    /// </summary>
    public static readonly DependencyProperty SubTitleProperty =
        DependencyProperty.Register(
            nameof(SubTitle),
            typeof(string),
            typeof(SectionBanner),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Solid color for the wash, expressed as a hex string
    /// (e.g. <c>#1565C0</c>). Empty / null / unparseable values fall back to the default accent.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(
            nameof(Accent),
            typeof(string),
            typeof(SectionBanner),
            new PropertyMetadata("#1565C0", OnAccentChanged));

    /// <summary>
    /// Foreground brush color for the small breadcrumb label that sits above the big title.
    /// Override per banner when the wash color needs a high-contrast tint of the same hue.
    /// </summary>
    public static readonly DependencyProperty SubTitleForegroundProperty =
        DependencyProperty.Register(
            nameof(SubTitleForeground),
            typeof(string),
            typeof(SectionBanner),
            new PropertyMetadata("#B3E5FC", OnSubTitleForegroundChanged));

    /// <summary>
    /// Drives the back button's Visibility through the BooleanToVisibility converter, so false
    /// collapses it and frees its column width.
    /// </summary>
    public static readonly DependencyProperty ShowBackProperty =
        DependencyProperty.Register(
            nameof(ShowBack),
            typeof(bool),
            typeof(SectionBanner),
            new PropertyMetadata(false));

    /// <summary>
    /// Bound to the back button's Command; with no command set the button still shows when ShowBack
    /// is true but clicking it does nothing.
    /// </summary>
    public static readonly DependencyProperty BackCommandProperty =
        DependencyProperty.Register(
            nameof(BackCommand),
            typeof(ICommand),
            typeof(SectionBanner),
            new PropertyMetadata(null));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string SubTitle
    {
        get => (string)GetValue(SubTitleProperty);
        set => SetValue(SubTitleProperty, value);
    }

    public string Accent
    {
        get => (string)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public string SubTitleForeground
    {
        get => (string)GetValue(SubTitleForegroundProperty);
        set => SetValue(SubTitleForegroundProperty, value);
    }

    public bool ShowBack
    {
        get => (bool)GetValue(ShowBackProperty);
        set => SetValue(ShowBackProperty, value);
    }

    public ICommand? BackCommand
    {
        get => (ICommand?)GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    public SectionBanner()
    {
        InitializeComponent();
    }

    /// <summary>
    /// These must match the PropertyMetadata defaults and the XAML literals, because the changed
    /// callbacks only run when a value differs from the default.
    /// </summary>
    private const string DefaultAccent = "#1565C0";
    private const string DefaultSubTitleForeground = "#B3E5FC";

    /// <summary>
    /// Writes the brush straight onto the named border instead of binding, so the hex string is
    /// parsed once per change and bad input never reaches the visual tree.
    /// </summary>
    private static void OnAccentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SectionBanner banner)
        {
            banner.BannerBorder.Background = ToBrush(e.NewValue as string, DefaultAccent);
        }
    }

    /// <summary>
    /// Same pattern as the accent: the subtitle brush is set directly on the named TextBlock after
    /// parsing.
    /// </summary>
    private static void OnSubTitleForegroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SectionBanner banner)
        {
            banner.SubTitleText.Foreground = ToBrush(e.NewValue as string, DefaultSubTitleForeground);
        }
    }

    // Tries the supplied hex ("#RRGGBB" or "#AARRGGBB") first, then the supplied default.
    // When neither parses, the result is transparent.
    private static Brush ToBrush(string? value, string fallback)
    {
        // The caller's value wins; the fallback is tried only when the value is blank or fails to
        // parse, e.g. "blue-ish" yields the default accent.
        foreach (var candidate in new[] { value, fallback })
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            try
            {
                // ColorConverter also accepts named colors such as "Red", not only hex strings.
                object converted = ColorConverter.ConvertFromString(candidate);
                if (converted is Color color)
                {
                    var brush = new SolidColorBrush(color);
                    // Frozen brushes are immutable and can be shared across threads without change
                    // tracking.
                    brush.Freeze();
                    return brush;
                }
            }
            catch (System.FormatException)
            {
                // Try the next candidate.
            }
        }

        // Reached only when both the value and the fallback fail to parse.
        return Brushes.Transparent;
    }
}
