using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using Path = DocumentFormat.OpenXml.Drawing.Path;

namespace App.Import.Internal;

/// <summary>
/// Converts OOXML custom geometry paths into an SVG path string normalized to 0..1.
/// </summary>
internal static class PptxPathGeometryBuilder
{
    public static string? Build(CustomGeometry? customGeometry)
    {
        var paths = customGeometry?.PathList?.Elements<Path>().ToList();
        if (paths is null || paths.Count == 0)
            return null;

        var builder = new StringBuilder();
        foreach (var path in paths)
        {
            double width = path.Width?.Value ?? 0;
            double height = path.Height?.Value ?? 0;
            if (width <= 0 || height <= 0)
                continue;

            AppendPath(builder, path, width, height);
        }

        return builder.Length > 0 ? builder.ToString() : null;
    }

    private static void AppendPath(StringBuilder builder, Path path, double width, double height)
    {
        foreach (var child in path.ChildElements)
        {
            switch (child)
            {
                case MoveTo moveTo:
                    AppendPoint(builder, "M", moveTo.Point, width, height);
                    break;
                case LineTo lineTo:
                    AppendPoint(builder, "L", lineTo.Point, width, height);
                    break;
                case CubicBezierCurveTo cubic:
                    AppendCubicBezier(builder, cubic, width, height);
                    break;
                case CloseShapePath:
                    builder.Append("Z ");
                    break;
            }
        }
    }

    private static void AppendCubicBezier(StringBuilder builder, CubicBezierCurveTo cubic, double width, double height)
    {
        var points = cubic.Elements<Point>().ToList();
        if (points.Count != 3)
            return;

        builder.Append('C');
        foreach (var point in points)
            AppendCoordinates(builder, point, width, height);
        builder.Append(' ');
    }

    private static void AppendPoint(StringBuilder builder, string command, Point? point, double width, double height)
    {
        if (point is null)
            return;

        builder.Append(command);
        AppendCoordinates(builder, point, width, height);
        builder.Append(' ');
    }

    private static void AppendCoordinates(StringBuilder builder, Point point, double width, double height)
    {
        var x = ParseCoordinate(point.X) / width;
        var y = ParseCoordinate(point.Y) / height;
        builder.Append(x.ToString(CultureInfo.InvariantCulture)).Append(',')
               .Append(y.ToString(CultureInfo.InvariantCulture)).Append(' ');
    }

    private static double ParseCoordinate(StringValue value) =>
        double.TryParse(value?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
