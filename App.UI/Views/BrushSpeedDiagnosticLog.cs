/*
 * Writes one summary line per stroke: the spacing between consecutive points and the range of
 * width factors.
 */
using System;
using System.Linq;
using App.Annotation;

namespace App.UI.Views;

internal static class BrushSpeedDiagnosticLog
{
    public static void Log(double[] xs, double[] ys, float[] widthFactors)
    {
        var minDist = double.MaxValue;
        var maxDist = 0d;
        var sumDist = 0d;
        // Walks consecutive pairs, reading ys at the same indices as xs.
        for (var i = 1; i < xs.Length; i++)
        {
            var d = BrushDynamics.Distance(xs[i - 1], ys[i - 1], xs[i], ys[i]);
            minDist = Math.Min(minDist, d);
            maxDist = Math.Max(maxDist, d);
            sumDist += d;
        }

        // The average is over gaps, not points: three points give two gaps. With fewer than two
        // points it is 0 and min stays double.MaxValue; widthFactors must be non-empty, since LINQ
        // Min and Max throw on an empty sequence.
        var avgDist = xs.Length > 1 ? sumDist / (xs.Length - 1) : 0;
        DiagnosticLogBuffer.Append(
            "brush_speed_diagnostic.log",
            $"points={xs.Length} distPx min={minDist:F1} avg={avgDist:F1} max={maxDist:F1} " +
            $"widthFactor min={widthFactors.Min():F2} max={widthFactors.Max():F2}");
    }
}
