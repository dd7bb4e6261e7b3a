using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using App.Core.Models;

namespace App.Annotation;

/// <summary>
/// Erases every unlocked stroke the dragged box touches, on pointer up. The canvas draws the box
/// itself while EditingMode is None; like <see cref="EraserTool"/>, this tool only reports the
/// strokes and StrokesErased handlers apply the change.
/// </summary>
public class AreaEraserTool : IAnnotationTool, IErasesStrokes
{
    /// <summary>
    /// Share of a stroke that must lie in the box for it to be erased: 1%, so touching is enough,
    /// as with the Select tool's marquee.
    /// </summary>
    private const int HitTestPercentageWithinBox = 1;

    private Point? _dragStart;

    public ToolType Tool => ToolType.AreaEraser;

    public event EventHandler<ErasedStrokesEventArgs>? StrokesErased;

    public void Activate(InkCanvas inkCanvas)
    {
        _dragStart = null;
        inkCanvas.EditingMode = InkCanvasEditingMode.None;
    }

    public void CancelInteraction()
    {
        _dragStart = null;
    }

    public void OnPointerDown(InkCanvas inkCanvas, Point position)
    {
        _dragStart = position;
    }

    public void OnPointerMove(InkCanvas inkCanvas, Point position) { }

    public void OnPointerUp(InkCanvas inkCanvas, Point position)
    {
        if (_dragStart is not { } start)
            return;
        _dragStart = null;

        var box = new Rect(start, position);
        // A click without a real drag erases nothing.
        if (box.Width < 1 || box.Height < 1)
            return;

        var outline = new[] { box.TopLeft, box.TopRight, box.BottomRight, box.BottomLeft, box.TopLeft };
        // Locked strokes are skipped, as EraseEngine does.
        var removed = inkCanvas.Strokes
            .Where(s => !AnnotationStrokeConverter.IsLocked(s) && s.HitTest(outline, HitTestPercentageWithinBox))
            .ToList();
        AnnotationDiagnosticLog.Log($"AreaEraserTool box={box} removed={removed.Count}");
        if (removed.Count == 0)
            return;

        StrokesErased?.Invoke(this, new ErasedStrokesEventArgs(removed, Array.Empty<Stroke>()));
    }
}
