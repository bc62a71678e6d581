using System;
using System.Globalization;
using System.Windows.Data;

namespace TeldeVia.WPF.Helpers;

public class ScanCountColor : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Boxed non-int values, including null or a long, fall to Gray.
        if (value is int count && count > 0)
        {
            return "Green"; // Green if count is greater than 0
        }
        else
        {
            return "Gray"; // Gray if count is zero or not an int
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way converter; binding back is not supported.
        throw new NotSupportedException();
    }
}
