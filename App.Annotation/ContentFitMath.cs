/*
 * Computes a uniform scale and offset that centre a content rectangle inside a margin-reduced
 * reference area, shrinking it when needed but never enlarging it.
 */
using System;
using System.Windows;

namespace App.Annotation;

/// <summary>
/// Pure scale-to-fit math.
/// </summary>
public static class ContentFitMath
{
    public static (double Scale, double OffsetX, double OffsetY) ComputeFitTransform(
        Rect union,
        double referenceWidth,
        double referenceHeight,
        double marginFraction = 0d)
    {
        var marginX = referenceWidth * marginFraction;
        var marginY = referenceHeight * marginFraction;
        var availableWidth = referenceWidth - 2d * marginX;
        var availableHeight = referenceHeight - 2d * marginY;
        // E.g. a 1000x800 reference with 0.05 margin leaves 900x720; a 1800x720 union at the
        // origin gives scale 0.5 and offsets 50 and 220.
        var scale = Math.Min(1d, Math.Min(availableWidth / union.Width, availableHeight / union.Height));
        var offsetX = marginX + (availableWidth - union.Width * scale) / 2d - union.X * scale;
        var offsetY = marginY + (availableHeight - union.Height * scale) / 2d - union.Y * scale;
        return (scale, offsetX, offsetY);
    }

    public static bool IsIdentity(
        double scale,
        double offsetX,
        double offsetY) =>
        Math.Abs(scale - 1d) < 1e-9 &&
        Math.Abs(offsetX) < 0.5 &&
        Math.Abs(offsetY) < 0.5;
}
