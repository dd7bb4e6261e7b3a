using System.Windows;
using System.Windows.Controls;
using App.Core.Models;

namespace App.Annotation;

public class PenTool : IAnnotationTool
{
    // Palette: black, red, orange, yellow, teal, blue, white.
    public static readonly IReadOnlyList<string> ColorPresets = ["#000000", "#EF4444", "#F97316", "#FACC15", "#14B8A6", "#2563EB", "#FFFFFF"];
    public const double MinThicknessPx = 2;
    public const double MaxThicknessPx = 40;

    // Default stroke widths. The inverted (eraser-end) orientation defaults to twice the
    // normal thickness.
    public string Color { get; set; } = ColorPresets[1];
    /// <summary>
    /// Setters are not clamped to MinThicknessPx and MaxThicknessPx.
    /// </summary>
    public double ThicknessPx { get; set; } = 3;
    public double InvertedThicknessPx { get; set; } = 6;

    /// <summary>
    /// Color used while the pen is inverted; falls back to <see cref="Color"/> when unset.
    /// </summary>
    public string? InvertedColor { get; set; }

    /// <summary>
    /// Whether the physical pen is currently detected as INVERTED (eraser-end down). Set before
    /// re-applying the Pen tool, so Activate can pick the right color/thickness without
    /// needing to query the input layer itself.
    /// </summary>
    public bool IsInvertedActive { get; set; }

    /// <summary>
    /// Copies the current color into <see cref="InvertedColor"/> if it has not been set yet.
    /// </summary>
    public void LockInvertedColorIfUnset()
    {
        // Later changes to Color no longer reach InvertedColor after this runs.
        InvertedColor ??= Color;
    }

    public ToolType Tool => ToolType.Pen;

    public void Activate(InkCanvas inkCanvas)
    {
        inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
        // IsInvertedActive is read only here, so changing it needs a fresh Activate to apply.
        var effectiveThickness = IsInvertedActive ? InvertedThicknessPx : ThicknessPx;
        var effectiveColor = IsInvertedActive
            ? (InvertedColor ?? Color)
            : Color;
        DiagnosticLogBuffer.Append(
            "flip_timing_diagnostic.log",
            $"PenTool.Activate IsInvertedActive={IsInvertedActive} resolvedColor={effectiveColor} resolvedThickness={effectiveThickness} " +
            $"tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
        inkCanvas.DefaultDrawingAttributes = AnnotationStrokeConverter.BuildDrawingAttributes(effectiveColor, effectiveThickness, Tool);
    }

    public void OnPointerDown(InkCanvas inkCanvas, Point position) { }
    public void OnPointerMove(InkCanvas inkCanvas, Point position) { }
    public void OnPointerUp(InkCanvas inkCanvas, Point position) { }
}
