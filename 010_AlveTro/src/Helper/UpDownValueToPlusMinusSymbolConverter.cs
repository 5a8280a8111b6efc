/*
 * A one-way WPF converter that shows a number's sign: "+" above zero, "-" below zero, and an empty
 * string for zero.
 */
using DevExpress.Data.Filtering;
using System;
using System.Windows;
using System.Windows.Data;

namespace AlveTro.Helper
{
    public class UpDownValueToPlusMinusSymbolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Parses the value's text with the current culture, not the culture argument; null or
            // unparsable input leaves zero, which gives an empty string.
            decimal.TryParse(value?.ToString(), out var basevalue);
            return basevalue > 0 ? "+" : (basevalue < 0 ? "-" : string.Empty);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
