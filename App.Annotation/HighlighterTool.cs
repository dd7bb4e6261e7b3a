/*
 * Sets up the canvas so InkCanvas draws highlighter ink natively from the current color and
 * thickness. The pointer callbacks do nothing because InkCanvas handles the strokes itself.
 */
using System.Windows;
using System.Windows.Controls;
using App.Core.Models;

namespace App.Annotation;

public class HighlighterTool : IAnnotationTool
{
    public const string DefaultColor = "#FACC15"; // Tailwind yellow-400 — a readable highlight yellow
    public const double DefaultThicknessPx = 28;
    public static readonly IReadOnlyList<string> ColorPresets = PenTool.ColorPresets;

    public string Color { get; set; } = DefaultColor;
    public double ThicknessPx { get; set; } = DefaultThicknessPx;
    public bool GlowMode { get; set; }

    public ToolType Tool => ToolType.Highlighter;

    public void Activate(InkCanvas inkCanvas)
    {
        inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
        // The attributes are built at activation, so a later change to Color or ThicknessPx
        // applies only after Activate runs again.
        inkCanvas.DefaultDrawingAttributes = AnnotationStrokeConverter.BuildDrawingAttributes(Color, ThicknessPx, Tool);
    }

    public void OnPointerDown(InkCanvas inkCanvas, Point position) { }
    public void OnPointerMove(InkCanvas inkCanvas, Point position) { }
    public void OnPointerUp(InkCanvas inkCanvas, Point position) { }
}
