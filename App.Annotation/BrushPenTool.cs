using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using App.Core.Models;

namespace App.Annotation;

// Custom brush tool whose live ink is drawn by BrushDynamicRenderer with pressure/speed-dependent width.
public class BrushPenTool : IAnnotationTool
{
    public ToolType Tool => ToolType.Brush;

    /// <summary>
    /// Inverted-mode (pen eraser end) color.
    /// </summary>
    public string? InvertedColor { get; set; }

    /// <summary>
    /// When <c>true</c>, <see cref="Activate"/> uses the inverted color and thickness.
    /// </summary>
    public bool IsInvertedActive { get; set; }

    /// <summary>
    /// Defaults to the second colour preset of PenTool.
    /// </summary>
    public string Color { get; set; } = PenTool.ColorPresets[1];
    public double ThicknessPx { get; set; } = 3.0;
    public double InvertedThicknessPx { get; set; } = 6.0;

    /// <summary>
    /// Seeds <see cref="InvertedColor"/> with the normal color if it is not set yet.
    /// </summary>
    public void LockInvertedColorIfUnset()
    {
        // Uses ??= so an inverted colour the user already chose is kept.
        InvertedColor ??= Color;
    }

    public void Activate(InkCanvas inkCanvas)
    {
        inkCanvas.EditingMode = InkCanvasEditingMode.Ink;

        var thickness = IsInvertedActive ? InvertedThicknessPx : ThicknessPx;
        // Uses the inverted colour only when it is set; otherwise falls back to the normal colour.
        var color = IsInvertedActive ? InvertedColor ?? Color : Color;

        DiagnosticLogBuffer.Append(
            "flip_timing_diagnostic.log",
            "BrushPenTool.Activate " +
            $"IsInvertedActive={IsInvertedActive} resolvedColor={color} resolvedThickness={thickness} " +
            $"tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");

        // The tool type is stored in the drawing attributes; BrushDynamicRenderer reads it there
        // to pick brush dynamics.
        inkCanvas.DefaultDrawingAttributes = AnnotationStrokeConverter.BuildDrawingAttributes(
            color, thickness, Tool);
    }

    public void OnPointerDown(InkCanvas inkCanvas, Point position) { }

    public void OnPointerMove(InkCanvas inkCanvas, Point position) { }

    public void OnPointerUp(InkCanvas inkCanvas, Point position) { }
}
