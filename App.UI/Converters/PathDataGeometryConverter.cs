using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace App.UI.Converters;

/// <summary>
/// Imported custom shapes keep their outline as path text (M, L, C, Q, A, Z) with coordinates from 0
/// to 1 across the shape's box; the bound values are (path text, box width px, box height px).
/// The geometry is scaled, not the shape, so the stroke keeps its own thickness.
/// </summary>
public class PathDataGeometryConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length != 3 || values[0] is not string data || string.IsNullOrWhiteSpace(data)
            || values[1] is not double width || values[2] is not double height)
        {
            return Geometry.Empty;
        }

        try
        {
            var geometry = Geometry.Parse(data).Clone();
            geometry.Transform = new ScaleTransform(width, height);
            geometry.Freeze();
            return geometry;
        }
        catch (FormatException)
        {
            return Geometry.Empty;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
