using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Controls;

// This removes the need for the mvvm devexpress property as it doesn't have one.
// This is a dependency property bound to the WebBrowser element only.
public static class WebBrowserHelper
{
    /// <summary>
    /// Attached property; setting it on anything other than a WebBrowser has no visible effect.
    /// </summary>
    public static readonly DependencyProperty HtmlContentProperty =
        DependencyProperty.RegisterAttached("HtmlContent", typeof(string), typeof(WebBrowserHelper),
                                            new PropertyMetadata(null, OnHtmlContentChanged));

    public static string GetHtmlContent(DependencyObject obj)
    {
        return (string)obj.GetValue(HtmlContentProperty);
    }

    public static void SetHtmlContent(DependencyObject obj, string value)
    {
        obj.SetValue(HtmlContentProperty, value);
    }

    private static void OnHtmlContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not WebBrowser browser)
            return;

        // A non-string value becomes null here and is handled as empty.
        string html = e.NewValue as string;

        // Null or whitespace loads an empty document, so clearing the property blanks the browser
        // instead of leaving the previous page showing.
        if (string.IsNullOrWhiteSpace(html))
        {
            // valid minimal HTML to avoid navigation errors
            browser.NavigateToString("<html><body></body></html>");
            return;
        }

        // Loads the markup directly with no base URL, so relative links and images inside it do
        // not resolve against any site.
        browser.NavigateToString(html);
    }
}
