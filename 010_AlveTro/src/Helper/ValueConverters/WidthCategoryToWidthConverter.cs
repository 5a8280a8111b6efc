/*
 * WPF binding converter that yields a width of 100 for every input, ignoring value, parameter and
 * culture. Converting back throws, so only one-way bindings work.
 */
using System.Globalization;
using System.Windows.Data;

namespace AlveTro.Helper.ValueConverters
{
    public class WidthCategoryToWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return 100d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
