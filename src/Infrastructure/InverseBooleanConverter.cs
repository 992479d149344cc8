/*
 * Negates a bound boolean in both directions; any non-bool value, including null, converts to
 * false.
 */
using System.Windows.Data;

namespace RennoDex.Windows.Infrastructure;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is bool b && !b;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is bool b && !b;
}
