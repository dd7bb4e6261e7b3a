/*
 * Turns the paths of a DrawingML custom geometry into one SVG path data string, with coordinates
 * given as fractions of each path's own width and height. Build drops paths without a positive
 * size and passes each remaining one to AppendPath. AppendPath walks the path's commands in order
 * and hands each to a per-command writer. It tracks the current point and figure start in path
 * units because ArcTo needs them: the arc's centre is found from the current point.
 */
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
    /// <summary>
    /// Returns null rather than an empty string when there is no path list, no paths, or every path
    /// was skipped.
    /// </summary>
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
            // A missing or non-positive w or h would make the divisions in AppendCoordinates
            // meaningless, so such paths add nothing. Each path is scaled by its own size, so a
            // 100-unit and a 200-unit path both span 0..1.
            if (width <= 0 || height <= 0)
                continue;

            AppendPath(builder, path, width, height);
        }

        return builder.Length > 0 ? builder.ToString() : null;
    }

    private static void AppendPath(StringBuilder builder, Path path, double width, double height)
    {
        // An arc starts at the current point, so the current point and the start of the figure
        // (where a close returns to) are kept in path units.
        (double X, double Y) current = (0, 0), figureStart = (0, 0);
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
                case QuadraticBezierCurveTo quadratic:
                    AppendQuadraticBezier(builder, quadratic, width, height);
                    break;
                case ArcTo arc:
                    current = AppendArc(builder, arc, current, width, height);
                    break;
                case CloseShapePath:
                    builder.Append("Z ");
                    current = figureStart;
                    break;
            }

            // Runs after the switch, so any command ending in a point moves the current point to
            // that point, even a Bezier whose point count was rejected. ArcTo has no point
            // children, so the value AppendArc returned stands.
            if (child.Elements<Point>().LastOrDefault() is { } end)
                current = (ParseCoordinate(end.X), ParseCoordinate(end.Y));
            // Set after the update above, so figureStart is the MoveTo target that a later
            // CloseShapePath returns to.
            if (child is MoveTo)
                figureStart = current;
        }
    }

    private static void AppendCubicBezier(StringBuilder builder, CubicBezierCurveTo cubic, double width, double height)
    {
        var points = cubic.Elements<Point>().ToList();
        // Two control points and an end point are required; any other count writes nothing.
        if (points.Count != 3)
            return;

        builder.Append('C');
        foreach (var point in points)
            AppendCoordinates(builder, point, width, height);
        builder.Append(' ');
    }

    private static void AppendQuadraticBezier(StringBuilder builder, QuadraticBezierCurveTo quadratic, double width, double height)
    {
        var points = quadratic.Elements<Point>().ToList();
        if (points.Count != 2)
            return;

        builder.Append('Q');
        foreach (var point in points)
            AppendCoordinates(builder, point, width, height);
        builder.Append(' ');
    }

    // wR/hR are the radii; stAng/swAng are in 60000ths of a degree, clockwise, and measured as the
    // direction from the centre, so the centre lies back from the current point along stAng.
    private static (double X, double Y) AppendArc(StringBuilder builder, ArcTo arc, (double X, double Y) current, double width, double height)
    {
        var radiusX = ParseCoordinate(arc.WidthRadius);
        var radiusY = ParseCoordinate(arc.HeightRadius);
        var startAngle = ParseCoordinate(arc.StartAngle) / 60000;
        var swingAngle = ParseCoordinate(arc.SwingAngle) / 60000;
        var start = EllipsePoint(radiusX, radiusY, startAngle);
        // EllipsePoint gives the start's offset from the centre, so subtracting it from the
        // current point locates the centre. For example, radii 100 and 50 with stAng 0 give offset
        // (100,0), so from (300,200) the centre is (200,200).
        var center = (X: current.X - start.X, Y: current.Y - start.Y);

        // Drawn in two halves, each at most 180 degrees, so a full turn still draws.
        foreach (var angle in new[] { startAngle + swingAngle / 2, startAngle + swingAngle })
        {
            var end = EllipsePoint(radiusX, radiusY, angle);
            current = (center.X + end.X, center.Y + end.Y);
            builder.Append('A');
            AppendCoordinates(builder, radiusX, radiusY, width, height);
            // Radii, x-axis rotation 0, large-arc 0 (each half spans at most 180 degrees while the
            // swing stays within one turn), then sweep 1 for a positive, clockwise swing.
            builder.Append("0 0 ").Append(swingAngle > 0 ? '1' : '0').Append(' ');
            AppendCoordinates(builder, current.X, current.Y, width, height);
            builder.Append(' ');
        }

        return current;
    }

    // The point where a ray from the centre at the given angle (degrees) meets the ellipse.
    private static (double X, double Y) EllipsePoint(double radiusX, double radiusY, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        // Finds the ellipse parameter t whose point lies on the ray, since radiusY·sin t over
        // radiusX·cos t then equals tan(degrees). With radii 2 and 1 at 90 degrees, t is 90
        // degrees and the point is (0,1).
        var t = Math.Atan2(radiusX * Math.Sin(radians), radiusY * Math.Cos(radians));
        return (radiusX * Math.Cos(t), radiusY * Math.Sin(t));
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
        // For example, x 50 in a 200-wide path becomes 0.25. The invariant culture keeps '.' as
        // the decimal separator, so the comma between x and y stays unambiguous.
        var x = ParseCoordinate(point.X) / width;
        var y = ParseCoordinate(point.Y) / height;
        builder.Append(x.ToString(CultureInfo.InvariantCulture)).Append(',')
               .Append(y.ToString(CultureInfo.InvariantCulture)).Append(' ');
    }

    private static void AppendCoordinates(StringBuilder builder, double pathX, double pathY, double width, double height) =>
        builder.Append((pathX / width).ToString(CultureInfo.InvariantCulture)).Append(',')
               .Append((pathY / height).ToString(CultureInfo.InvariantCulture)).Append(' ');

    /// <summary>
    /// Any value that is null or does not parse as a number becomes 0.
    /// </summary>
    private static double ParseCoordinate(StringValue? value) =>
        double.TryParse(value?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
