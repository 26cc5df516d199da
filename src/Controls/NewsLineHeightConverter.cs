using System;
using System.Globalization;
using System.Windows.Data;

namespace CalreTra.App.Controls;

public sealed class NewsLineHeightConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Returns 0 if the inputs are missing or not doubles, or if the line height is not
        // positive.
        if (values is not { Length: 2 } || values[0] is not double height || values[1] is not double lineHeight || lineHeight <= 0) return 0d;
        // The height snaps to whole lines, 0 to 2 of them, with 0.05 of slack for rounding.
        return Math.Max(0, Math.Clamp(Math.Floor((height + .05) / lineHeight), 0, 2) * lineHeight + .5);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
