/*
 * Maps an ApplicationTheme value to true when it equals the theme named by the converter
 * parameter, and maps back to that named theme.
 */
using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Appearance;

namespace TeldeVia.WPF.Helpers.Converters;

internal sealed class EnumToBooleanConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter is not string enumString)
        {
            throw new ArgumentException("ExceptionEnumToBooleanConverterParameterMustBeAnEnumName");
        }

        if (!Enum.IsDefined(typeof(ApplicationTheme), value))
        {
            throw new ArgumentException("ExceptionEnumToBooleanConverterValueMustBeAnEnum");
        }

        // Enum.Parse is case-sensitive here and throws for a name that is not an ApplicationTheme
        // member, so the parameter must match a member name exactly.
        var enumValue = Enum.Parse(typeof(ApplicationTheme), enumString);

        return enumValue.Equals(value);
    }

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The incoming value is not read; the result is always the theme named by the parameter.
        return parameter is not string enumString
            ? throw new ArgumentException("ExceptionEnumToBooleanConverterParameterMustBeAnEnumName")
            : Enum.Parse(typeof(ApplicationTheme), enumString);
    }
}
