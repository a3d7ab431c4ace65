/*
 * Negates a bound boolean for WPF bindings; any non-bool value, null included, yields true, and
 * converting back throws, so only one-way use works.
 */
using System;
using System.Windows.Data;

namespace Converters
{
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool) return !(bool)value;
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
