using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.UI.Views;

/// <summary>
/// A single-child layout Decorator that, when the child slightly overflows its
/// slot width, shrinks the child horizontally (ScaleTransform on X around
/// top-left) rather than letting it overflow. Child keeps its natural width —
/// no wrapping, no word-break. Graceful (no-op, child measured in the slot):
/// - infinite width constraint
/// - child fits the slot
/// - child wider than MaxOverflow times the slot (runaway / wrapped child)
///
/// The returned DesiredSize is always based on measured child sizes, never
/// derived by inverting the scale.
/// </summary>
public class TextFitDecorator : Decorator
{
    private const double MaxOverflow = 1.25;
    private double _scale = 1.0;

    protected override Size MeasureOverride(Size constraint)
    {
        var child = Child;
        if (child == null) return new Size(0, 0);

        _scale = 1.0;
        child.RenderTransform = null;
        // Measuring with infinite space gives the child's natural, unwrapped width, which decides
        // whether squeezing applies.
        child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var natural = child.DesiredSize;

        if (double.IsInfinity(constraint.Width)
            || natural.Width <= constraint.Width
            || natural.Width > constraint.Width * MaxOverflow)
        {
            child.Measure(constraint);
            return child.DesiredSize; // MEASURED layout space
        }

        // A 110 px child in a 100 px slot gets scale 100 / 110 ≈ 0.91.
        _scale = constraint.Width / natural.Width;
        return new Size(constraint.Width, natural.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var child = Child;
        if (child == null) return arrangeSize;

        // _scale is reset to 1 in every measure, so only the squeeze path reaches the transform
        // below.
        if (_scale >= 1.0)
        {
            child.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }

        // The child is arranged at its unscaled width (100 / 0.91 ≈ 110 px) so its text lays out
        // unwrapped, then drawn narrower by the transform.
        child.Arrange(new Rect(0, 0, arrangeSize.Width / _scale,
                               Math.Max(arrangeSize.Height, child.DesiredSize.Height)));
        child.RenderTransform = new ScaleTransform(_scale, 1.0);
        return arrangeSize;
    }
}
