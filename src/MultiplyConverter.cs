/*
 * Multiplies the first two bound values as decimals for a WPF multi-binding, for example 3 and
 * 12.50 giving 37.50. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Jallezo.Wpf
{
    public class MultiplyConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any exception, such as an unconvertible value or a decimal overflow, is swallowed
            // and yields 0, so the binding never sees an error.
            try
            {
                if (values.Length < 2)
                    return 0m;

                decimal kolicina = System.Convert.ToDecimal(values[0]);
                decimal cena = System.Convert.ToDecimal(values[1]);

                return kolicina * cena;
            }
            catch
            {
                return 0m;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
