/*
 * Turns a bound DateTime into localized text that counts whole days until or since that date. Any
 * other value, including null, becomes an empty string, and converting back throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace lanvozo
{
    public class ConverterExpirationToString : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime expDate;
            if (value is DateTime)
            {
                expDate = (DateTime)value;
            }
            else
            {
                return "";
            }

            // TimeSpan.Days truncates toward zero, so a date later today gives 0. For example, a
            // date three days before today gives -3, which picks the past key with a count of 3.
            int diffDays = (expDate - DateTime.Today).Days;
            return PluralHelper.getPluralString(diffDays < 0 ? "main_expiration_past" : "main_expiration_future", Math.Abs(diffDays));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
