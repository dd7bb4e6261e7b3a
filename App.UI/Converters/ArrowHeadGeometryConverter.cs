using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace App.UI.Converters;

/// <summary>
/// Builds a filled triangle geometry for the tip of a line arrow from the two bound
/// values; the tip sits at that point and the head points along its angle.
/// </summary>
public class ArrowHeadGeometryConverter : IMultiValueConverter
{
    private const double HeadLength = 16.0;
    private const double HeadHalfWidth = 7.0;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A zero vector has no direction, so no head is drawn.
        if (values == null || values.Length != 2
            || !(values[0] is double dirX) || !(values[1] is double dirY)
            || (dirX == 0.0 && dirY == 0.0))
        {
            return Geometry.Empty;
        }

        // The bound values are both the tip position and the direction; the angle follows the
        // vector from the origin to that point.
        var angle = Math.Atan2(dirY, dirX);

        var tip = new Point(dirX, dirY);
        // The base sits 16 units behind the tip along the line; for values (10, 0) it is at (-6,
        // 0).
        var back = new Point(dirX - HeadLength * Math.Cos(angle), dirY - HeadLength * Math.Sin(angle));

        // Perpendicular offsets on either side of the back point.
        var perpX = -Math.Sin(angle) * HeadHalfWidth;
        // Rotating the direction by 90 degrees gives the base corners; for (10, 0) they are (-6,
        // 7) and (-6, -7).
        var perpY = Math.Cos(angle) * HeadHalfWidth;
        var left = new Point(back.X + perpX, back.Y + perpY);
        var right = new Point(back.X - perpX, back.Y - perpY);

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(tip, isFilled: true, isClosed: true);
            ctx.LineTo(left, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(right, isStroked: true, isSmoothJoin: false);
        }
        // Frozen so the geometry can be shared and is not changed after return.
        geometry.Freeze();
        return geometry;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
