/*
 * One-way WPF converter that left-pads a string with zeros to the width given in the converter
 * parameter.
 */
using System.Globalization;
using System.Windows.Data;

namespace AlveTro.Helper
{
    public class PadNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // For "42" with parameter "5" the result is "00042". Non-string values and non-numeric
            // parameters pass through unchanged, and PadLeft never shortens a longer string.
            if (value is string str && int.TryParse(parameter.ToString(), out int digits))
            {
                return str.PadLeft(digits, '0');
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Not needed for one-way binding.
            throw new NotSupportedException();
        }
    }
}
