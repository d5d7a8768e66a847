/*
 * Returns the text "Yes" only for a boxed true bool; false, null and any other value give "No",
 * and converting back throws.
 */
using System.Globalization;

namespace Obrilia.Converters;

public class BoolToYesNoConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool flag && flag ? "Yes" : "No";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
