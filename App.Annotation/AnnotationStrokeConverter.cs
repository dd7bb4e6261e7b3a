using System;
using System.Linq;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using App.Core.Models;

namespace App.Annotation;

/// <summary>
/// Turns ink strokes into saved annotation models and back. The tool, the model id and the lock
/// flag travel in the ink's property data, so every stroke on a canvas can be matched to its model
/// and the renderer can tell the tool on the pen thread. Points are stored as fractions of the
/// 1920×1080 slide, as the slide canvas stores them.
/// </summary>
public static class AnnotationStrokeConverter
{
    private const double SlideWidth = 1920.0;
    private const double SlideHeight = 1080.0;

    // Ink property data takes only primitive values, so the tool is kept as an int and the id as
    // a string.
    private static readonly Guid ToolTypeKey = new("788642a0-596b-420b-a62a-ad0a928182cd");
    private static readonly Guid StrokeIdKey = new("efc35598-36bf-42fb-951c-bf9333e10a75");
    private static readonly Guid LockedKey = new("3df0aba2-b298-424b-a7bf-edabe5e809c0");

    /// <summary>
    /// Pressure is not ignored, because the pen styles write their shaped widths into it.
    /// </summary>
    public static DrawingAttributes BuildDrawingAttributes(string color, double thicknessPx, ToolType tool)
    {
        var attributes = new DrawingAttributes
        {
            Color = ParseHex(color),
            Width = thicknessPx,
            Height = thicknessPx,
            IgnorePressure = false,
            IsHighlighter = tool == ToolType.Highlighter,
        };
        attributes.AddPropertyData(ToolTypeKey, (int)tool);
        return attributes;
    }

    /// <summary>
    /// Attributes without a tool stamp count as Pen.
    /// </summary>
    public static ToolType GetToolType(DrawingAttributes attributes) =>
        attributes.ContainsPropertyData(ToolTypeKey)
            ? (ToolType)(int)attributes.GetPropertyData(ToolTypeKey)
            : ToolType.Pen;

    /// <summary>
    /// Reads "#RRGGBB" (or any form WPF's colour converter takes); safe off the UI thread.
    /// </summary>
    public static Color ParseHex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static bool IsLocked(Stroke stroke) =>
        stroke.ContainsPropertyData(LockedKey) && (bool)stroke.GetPropertyData(LockedKey);

    public static void SetLocked(Stroke stroke, bool isLocked) => stroke.AddPropertyData(LockedKey, isLocked);

    /// <summary>
    /// Erase fragments copy this tag from their original, so callers stamp each fragment anew.
    /// </summary>
    public static void TagStrokeId(Stroke stroke, Guid id) => stroke.AddPropertyData(StrokeIdKey, id.ToString());

    public static Guid? GetStrokeId(Stroke stroke) =>
        stroke.ContainsPropertyData(StrokeIdKey) && Guid.TryParse(stroke.GetPropertyData(StrokeIdKey) as string, out var id)
            ? id
            : null;

    /// <summary>
    /// Makes a new, unlocked model with a fresh id; the caller tags the stroke with it.
    /// </summary>
    public static AnnotationStroke ToModel(Stroke stroke, Guid slideId, Guid? sessionPartId)
    {
        var attributes = stroke.DrawingAttributes;
        return new AnnotationStroke
        {
            SlideId = slideId,
            SessionPartId = sessionPartId,
            Points = stroke.StylusPoints
                .Select(p => new NormalizedPoint(p.X / SlideWidth, p.Y / SlideHeight, p.PressureFactor))
                .ToList(),
            Color = $"#{attributes.Color.R:X2}{attributes.Color.G:X2}{attributes.Color.B:X2}",
            Tool = GetToolType(attributes),
            Thickness = attributes.Width / SlideHeight,
            IsLocked = false,
            CreatedUtc = DateTime.UtcNow,
        };
    }

    public static Stroke ToStroke(AnnotationStroke model)
    {
        var points = new StylusPointCollection(model.Points
            .Select(p => new StylusPoint(p.X * SlideWidth, p.Y * SlideHeight, p.Pressure)));
        var stroke = new Stroke(points)
        {
            DrawingAttributes = BuildDrawingAttributes(model.Color, model.Thickness * SlideHeight, model.Tool),
        };
        TagStrokeId(stroke, model.Id);
        SetLocked(stroke, model.IsLocked);
        return stroke;
    }
}
