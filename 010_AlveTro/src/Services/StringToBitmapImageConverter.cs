/*
 * Turns a bound string path or URI into a BitmapImage for WPF bindings. It yields null when the
 * value is null or when creating the image throws, for example on a malformed URI.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace AlveTro.Services;

  public class StringToBitmapImageConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      try
      {
        if (value != null)
        {
          return new BitmapImage(new Uri(value.ToString() ?? string.Empty, UriKind.RelativeOrAbsolute));
        }
        return null;
      }
      catch (Exception)
      {
        return null;
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Only the source-to-target direction is supported.
      throw new NotSupportedException();
    }
  } 
