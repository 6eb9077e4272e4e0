/*
 * Formats a bound date as a short date string in the current culture, and null as an empty string.
 * Conversion back throws.
 */
using System;
using System.Windows.Data;

namespace lanvozo
{
    public class ConverterTimeToString : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value == null) return "";

            // A non-null DateTime? is boxed as a plain DateTime, so this cast also works for
            // nullable dates.
            DateTime t = (DateTime) value;
            return t.ToShortDateString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
