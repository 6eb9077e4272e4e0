/*
 * Gives a bound State its indicator brush; null falls back to the application's "StateBrush"
 * resource. Conversion back throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using lanvozo.api;

namespace lanvozo
{
    public class ConverterStateToColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value == null) return Application.Current.Resources["StateBrush"];
            return ((State)value).indicatorBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
