/*
 * A WPF binding converter that inverts a boolean in both directions, so a control can show and
 * write back the opposite of a flag.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LorbeLio.Converter
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class Not : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a bool, null included, throws ArgumentNullException instead of
            // passing through.
            if (!(value is bool b))
            {
                throw new ArgumentNullException(nameof(value));
            }

            return !b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool b))
            {
                throw new ArgumentNullException(nameof(value));
            }

            return !b;
        }
    }
}
