/*
 * A one-way binding converter that collapses the target element for a null or empty string and
 * shows it for any other string.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace DallaNo;

[ValueConversion(typeof(string), typeof(Visibility))]
public class StringToVisibilityConverter : IValueConverter
{
    public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A non-string value makes this cast throw InvalidCastException.
        if (string.IsNullOrEmpty((string)value))
            return Visibility.Collapsed;
        else
            return Visibility.Visible;
    }

    public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // There is no reverse conversion, so TwoWay bindings cannot write back through this
        // converter.
        throw new NotSupportedException();
    }
}
