/*
 * Computes width factors relative to a base thickness, both per sample for the live renderer and
 * for whole finished strokes. BuildBrushStroke chooses pressure factors when any sample differs
 * from the first by more than 0.02 and speed factors otherwise, smooths them with an EMA, adds
 * Catmull-Rom points about every 4 px with linearly interpolated widths, tapers both ends and
 * clamps every factor to 0.05–1. Small-tip strokes get constant factors with a gentler taper and
 * higher floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;

namespace App.Annotation;

/// <summary>
/// Pure math for the custom brush tool.
/// </summary>
public static class BrushDynamics
{
    public const double MinWidthFactor = 0.25;
    public const double MaxSpeedReferencePx = 30.0;
    public const double EmaAlpha = 0.3;
    public const double BrushTaperFraction = 0.12;
    public const double BrushTaperFloor = 0.15;
    public const double SmallTipTaperFraction = 0.08;
    public const double SmallTipTaperFloor = 0.40;
    public const float FinalFloor = 0.05f;

    public const float NativePressureCurveCorrection = 0.5f;

    public const double PenMinWidthFactor = 0.7;
    public const double ResampleStepPx = 4.0;

    /// <summary>
    /// Faster movement gives a thinner line, e.g. 6 px gives 0.8 and anything at or above 22.5 px
    /// clamps to 0.25.
    /// </summary>
    public static float SpeedToWidthFactor(double speedPx) =>
        (float)Math.Clamp(1.0 - speedPx / MaxSpeedReferencePx, MinWidthFactor, 1.0);

    /// <summary>
    /// Hardware HID force (0..1) mapped onto a width factor.
    /// </summary>
    public static float PressureToWidthFactor(float pressure)
    {
        var p = Math.Clamp(pressure, 0f, 1f);
        // Squaring keeps light pressure thin, e.g. 0.5 gives 0.25 + 0.25 * 0.75 = 0.4375.
        return (float)(MinWidthFactor + (p * p) * (1.0 - MinWidthFactor));
    }

    /// <summary>
    /// Pen pressure (0..1) mapped linearly onto a width factor.
    /// </summary>
    public static float PenPressureToWidthFactor(float pressure)
    {
        var p = Math.Clamp(pressure, 0f, 1f);
        // E.g. pressure 0.5 gives 0.7 + 0.5 * 0.3 = 0.85.
        return (float)(PenMinWidthFactor + p * (1.0 - PenMinWidthFactor));
    }

    public static bool HasRealPressureVariation(IReadOnlyList<float> pressures)
    {
        // Each sample is compared to the first one only, so a slow drift counts once any sample
        // has moved more than 0.02 from it.
        if (pressures.Count < 2) return false;
        var first = pressures[0];
        for (var i = 1; i < pressures.Count; i++)
            if (Math.Abs(pressures[i] - first) > 0.02f) return true;
        return false;
    }

    /// <summary>
    /// Body width factors: real pressure path when variation is detected, else speed fallback.
    /// </summary>
    public static float[] ComputeBodyWidthFactors(
        IReadOnlyList<double> xs, IReadOnlyList<double> ys, IReadOnlyList<float> rawPressures)
    {
        var n = xs.Count;
        var raw = new float[n];

        if (HasRealPressureVariation(rawPressures))
        {
            for (var i = 0; i < n; i++) raw[i] = PressureToWidthFactor(rawPressures[i]);
        }
        else
        {
            for (var i = 1; i < n; i++) raw[i] = SpeedToWidthFactor(Distance(xs[i - 1], ys[i - 1], xs[i], ys[i]));
            // The first point has no predecessor, so it copies the second point's factor, or 1 for
            // a single point.
            raw[0] = n > 1 ? raw[1] : 1f;
        }

        return ApplyEma(raw, EmaAlpha);
    }

    public static (double[] X, double[] Y, float[] Width) BuildBrushStroke(
        IReadOnlyList<double> xs, IReadOnlyList<double> ys, IReadOnlyList<float> rawPressures)
    {
        var body = ComputeBodyWidthFactors(xs, ys, rawPressures);
        var (resampledXs, resampledYs, resampledWidths) = ResampleCatmullRom(xs, ys, body, ResampleStepPx);
        ApplyEndTaper(resampledWidths, BrushTaperFraction, BrushTaperFloor);
        ApplyFinalFloor(resampledWidths);
        return (resampledXs, resampledYs, resampledWidths);
    }

    public static (double[] Xs, double[] Ys, float[] Widths) ResampleCatmullRom(
        IReadOnlyList<double> xs, IReadOnlyList<double> ys, IReadOnlyList<float> widths, double stepPx)
    {
        var n = xs.Count;
        // Fewer than three points are returned as copies without interpolation.
        if (n < 3) return (xs.ToArray(), ys.ToArray(), widths.ToArray());

        var estimate = (int)Math.Ceiling(n * 4.0);
        var outX = new List<double>(estimate);
        var outY = new List<double>(estimate);
        var outW = new List<float>(estimate);

        for (var i = 0; i < n - 1; i++)
        {
            // At the stroke ends the missing neighbour is clamped to the end point itself.
            var i0 = Math.Max(0, i - 1);
            var i1 = i;
            var i2 = i + 1;
            var i3 = Math.Min(n - 1, i + 2);

            outX.Add(xs[i1]);
            outY.Add(ys[i1]);
            outW.Add(widths[i1]);

            var segLen = Distance(xs[i1], ys[i1], xs[i2], ys[i2]);
            // Interior points per segment are floor(length / step), e.g. 10 px with a 4 px step
            // adds points at t = 1/3 and 2/3, and segments under 4 px add none.
            var steps = (int)(segLen / stepPx);
            for (var k = 1; k <= steps; k++)
            {
                var t = k / (double)(steps + 1);
                var cx = CatmullRom(xs[i0], xs[i1], xs[i2], xs[i3], t);
                var cy = CatmullRom(ys[i0], ys[i1], ys[i2], ys[i3], t);
                outX.Add(cx);
                outY.Add(cy);
                // Width is interpolated linearly in t, while position follows the spline.
                outW.Add((float)(widths[i1] + (widths[i2] - widths[i1]) * t));
            }
        }

        // The loop only emits segment starts, so the final original point is appended here.
        outX.Add(xs[n - 1]);
        outY.Add(ys[n - 1]);
        outW.Add(widths[n - 1]);

        return (outX.ToArray(), outY.ToArray(), outW.ToArray());
    }

    static double CatmullRom(double p0, double p1, double p2, double p3, double t)
    {
        // Uniform Catmull-Rom spline through p1..p2, evaluated at parameter t in [0, 1].
        var t2 = t * t;
        var t3 = t2 * t;
        return 0.5 * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
    }

    public static float[] ComputeSmallTipWidthFactors(int count)
    {
        var widths = new float[count];
        Array.Fill(widths, 1.0f);
        ApplyEndTaper(widths, SmallTipTaperFraction, SmallTipTaperFloor);
        ApplyFinalFloor(widths);
        return widths;
    }

    public static float[] ApplyEma(IReadOnlyList<float> signal, double alpha)
    {
        var output = new float[signal.Count];
        if (signal.Count == 0) return output;

        // The first output equals the first input, and an empty signal yields an empty array.
        output[0] = signal[0];
        for (var i = 1; i < signal.Count; i++)
        {
            double prev = output[i - 1];
            output[i] = (float)(alpha * signal[i] + (1.0 - alpha) * prev);
        }

        return output;
    }

    public static void ApplyEndTaper(float[] widths, double fraction, double floor)
    {
        if (widths.Length < 2) return;
        // At least one sample tapers at each end, e.g. 50 widths with 0.12 give 6, scaling index 0
        // by 0.15 and index 3 by 0.575, mirrored at the end.
        var taperLen = Math.Max(1, (int)(widths.Length * fraction));
        for (var i = 0; i < widths.Length; i++)
        {
            var distFromEnd = Math.Min(i, widths.Length - 1 - i);
            if (distFromEnd < taperLen)
                widths[i] *= (float)(floor + (1.0 - floor) * (distFromEnd / (double)taperLen));
        }
    }

    public static double Distance(double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1,
            dy = y2 - y1;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    static void ApplyFinalFloor(float[] widths)
    {
        for (var i = 0; i < widths.Length; i++)
            widths[i] = Math.Clamp(widths[i], FinalFloor, 1.0f);
    }
}
