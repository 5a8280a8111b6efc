using System.Windows;
using System.Windows.Data;

namespace AlveTro.Converters
{
    /// <summary>
    /// Implements <see cref="IValueConverter"/>: for a <c>bool</c> input, <c>true</c> maps to <see cref="Visibility.Collapsed"/> and
    /// <c>false</c> to <see cref="Visibility.Visible"/> (the inverse of <see cref="System.Windows.Controls.BooleanToVisibilityConverter" />); non-<c>bool</c> input maps to <see cref="Visibility.Visible"/>.
    /// Intended for binding <see cref="UIElement.Visibility" /> from a Boolean flag, e.g. show a control only when the flag is <c>false</c>.
    /// </summary>
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// <c>true</c> to <see cref="Visibility.Collapsed"/>; <c>false</c> to <see cref="Visibility.Visible"/> when <paramref name="value" /> is a <see cref="bool"/>; otherwise <see cref="Visibility.Visible"/>.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, unset and any non-bool input fall through to Visible, so a binding that has
            // not resolved yet shows the element.
            if (value is bool b)
            {
                return b ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        /// <summary>
        /// <c>true</c> when <paramref name="value" /> is <see cref="Visibility.Collapsed"/>; <c>false</c> for any other <see cref="Visibility"/>; <c>true</c> when the value is not a <see cref="Visibility"/>.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                // Hidden counts as false here, so Hidden and Visible both round-trip to false even
                // though Convert never returns Hidden.
                return visibility == Visibility.Collapsed;
            }
            // Non-Visibility input gives true, which is the opposite of the Visible default that
            // Convert uses for non-bool input.
            return true;
        }
    }
}
