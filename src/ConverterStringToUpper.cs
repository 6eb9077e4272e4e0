/*
 * Upper-cases string values for display using the current culture's rules. Any other value,
 * including null, passes through unchanged, and converting back yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace lanvozo
{
    public class ConverterStringToUpper : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value is string ? ((string)value).ToUpper() : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
