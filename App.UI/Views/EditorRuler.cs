/*
 * Draws a ruler along one edge of the slide editor in OnRender. Slide units are mapped to screen
 * pixels as Offset + position × Scale, over a fixed length of 1920 units horizontally and 1080
 * vertically. Minor ticks fall every 50 units and labelled major ticks every 100, and a marker
 * line shows CursorPosition when it lies on the slide. Every property is registered with
 * AffectsRender, so changing any of them redraws the ruler. The control is not hit-testable, so it
 * never takes input from the canvas beneath.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.UI.Views;

/// <summary>
/// A screen/region ruler rendered with <see cref="DrawingContext"/>.
/// </summary>
public sealed class EditorRuler : FrameworkElement
{
    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation),
        typeof(Orientation),
        typeof(EditorRuler),
        new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// With the default of 0, only the background is drawn until a positive scale is set.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale),
        typeof(double),
        typeof(EditorRuler),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
        nameof(Offset),
        typeof(double),
        typeof(EditorRuler),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// NaN by default, so no marker shows until a position is set.
    /// </summary>
    public static readonly DependencyProperty CursorPositionProperty = DependencyProperty.Register(
        nameof(CursorPosition),
        typeof(double),
        typeof(EditorRuler),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register(
        nameof(BackgroundBrush),
        typeof(Brush),
        typeof(EditorRuler),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TickBrushProperty = DependencyProperty.Register(
        nameof(TickBrush),
        typeof(Brush),
        typeof(EditorRuler),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register(
        nameof(MarkerBrush),
        typeof(Brush),
        typeof(EditorRuler),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// In slide units; every second minor step lands on a major tick.
    /// </summary>
    private const double SlideMinorStep = 50;
    private const double MajorEvery = 100;
    private const double LabelFontSize = 9;

    private static readonly Typeface LabelTypeface = new(
        new FontFamily("Segoe UI Variable, Segoe UI"),
        FontStyles.Normal,
        FontWeights.Normal,
        FontStretches.Normal);

    public EditorRuler()
    {
        // Aliased edges keep 1 px tick lines from being anti-aliased across two pixels.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        IsHitTestVisible = false; // Ticks must never steal pen/touch from the canvas.
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>Screen pixels per slide unit.</summary>
    public double Scale
    {
        get => (double)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    /// <summary>Screen position (pixels, editor-local) of slide position 0.</summary>
    public double Offset
    {
        get => (double)GetValue(OffsetProperty);
        set => SetValue(OffsetProperty, value);
    }

    /// <summary>Cursor position in slide units; NaN hides the marker.</summary>
    public double CursorPosition
    {
        get => (double)GetValue(CursorPositionProperty);
        set => SetValue(CursorPositionProperty, value);
    }

    public Brush BackgroundBrush
    {
        get => (Brush)GetValue(BackgroundBrushProperty);
        set => SetValue(BackgroundBrushProperty, value);
    }

    public Brush TickBrush
    {
        get => (Brush)GetValue(TickBrushProperty);
        set => SetValue(TickBrushProperty, value);
    }

    public Brush MarkerBrush
    {
        get => (Brush)GetValue(MarkerBrushProperty);
        set => SetValue(MarkerBrushProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (BackgroundBrush != null)
        {
            // Drawn before the Scale check so the background still fills when no valid scale is
            // set.
            dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));
        }

        if (Scale <= 0)
        {
            return;
        }

        var isHorizontal = Orientation == Orientation.Horizontal;
        // Slide extent in slide units along the ruler's axis, fixed regardless of the control's
        // size.
        var slideLength = isHorizontal ? 1920d : 1080d;
        // The ruler's thickness; tick lengths are fractions of it.
        var lineLength = isHorizontal ? ActualHeight : ActualWidth;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // One pen per render, frozen because it isn't changed afterwards.
        var tickPen = new Pen(TickBrush, 1);
        tickPen.Freeze();

        // Steps of 50 stop at the last multiple of 50 not past the end: 0–1900 (39 ticks)
        // horizontally, 0–1050 (22 ticks) vertically.
        for (var position = 0d; position <= slideLength; position += SlideMinorStep)
        {
            var x = Offset + position * Scale;
            // For example, 300 is a major tick at half the thickness and 350 a minor tick at a
            // quarter.
            var isMajor = position % MajorEvery == 0;
            var tickLength = lineLength * (isMajor ? 0.5 : 0.25);

            if (isHorizontal)
            {
                // Ticks rise from the far edge (bottom when horizontal, right when vertical)
                // inward.
                dc.DrawLine(tickPen, new Point(x, lineLength), new Point(x, lineLength - tickLength));
            }
            else
            {
                dc.DrawLine(tickPen, new Point(lineLength, x), new Point(lineLength - tickLength, x));
            }

            // Only major ticks get labels. With Scale 0.5 and Offset 10, position 200 sits at x =
            // 110 and its label "200" at (112, 0).
            if (isMajor && position < slideLength)
            {
                // Invariant culture keeps the digits the same under any locale.
                var text = new FormattedText(
                    position.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    LabelTypeface,
                    LabelFontSize,
                    TickBrush,
                    pixelsPerDip);
                dc.DrawText(
                    text,
                    isHorizontal
                        ? new Point(x + 2, 0)
                        : new Point(2, x + 1));
            }
        }

        // No marker when NaN or outside 0..slideLength slide units.
        if (double.IsNaN(CursorPosition) || CursorPosition < 0 || CursorPosition > slideLength)
        {
            return;
        }

        var markerPen = new Pen(MarkerBrush, 1.5);
        markerPen.Freeze();
        // Same mapping as the ticks; the marker spans the full thickness.
        var cursorX = Offset + CursorPosition * Scale;

        if (isHorizontal)
        {
            dc.DrawLine(markerPen, new Point(cursorX, 0), new Point(cursorX, lineLength));
        }
        else
        {
            dc.DrawLine(markerPen, new Point(0, cursorX), new Point(lineLength, cursorX));
        }
    }
}
