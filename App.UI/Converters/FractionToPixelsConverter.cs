using System;
using System.Globalization;
using System.Windows.Data;

namespace App.UI.Converters;

/// <summary>
/// Element geometry is stored as fractions of the slide; the parameter is the slide extent on
/// that axis (1920 or 1080), so the same converter places elements on the 1920×1080 canvas.
/// </summary>
public class FractionToPixelsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double fraction
            ? fraction * double.Parse((string)parameter, CultureInfo.InvariantCulture)
            : 0.0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
