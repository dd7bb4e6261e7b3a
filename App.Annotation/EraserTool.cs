/*
 * Turns pointer input into erase passes: pointer-down starts erasing, each later move erases
 * again, and pointer-up or cancel stops it. Every pass that changes ink is reported through
 * StrokesErased, with the removed strokes and the pieces that replace them.
 */
using System.Windows;
using System.Windows.Controls;
using App.Core.Models;

namespace App.Annotation;

public class EraserTool : IAnnotationTool, IErasesStrokes
{
    public const double MinDiameterPx = 8;
    public const double MaxDiameterPx = 80;

    // Initial size when the eraser is first used — a working eraser, not the
    // MinDiameterPx floor, so a fresh eraser actually erases.
    public double DiameterPx { get; set; } = 50;

    private bool _isErasing;

    public ToolType Tool => ToolType.Eraser;

    public void Activate(InkCanvas inkCanvas)
    {
        _isErasing = false;
        // With EditingMode None, InkCanvas does not ink or erase by itself, so strokes change only
        // through the pointer callbacks.
        inkCanvas.EditingMode = InkCanvasEditingMode.None;
    }

    public void CancelInteraction()
    {
        _isErasing = false;
    }

    public void OnPointerDown(InkCanvas inkCanvas, Point position)
    {
        _isErasing = true;
        EraseAt(inkCanvas, position);
    }

    public void OnPointerMove(InkCanvas inkCanvas, Point position)
    {
        if (_isErasing)
        {
            EraseAt(inkCanvas, position);
        }
    }

    public void OnPointerUp(InkCanvas inkCanvas, Point position)
    {
        _isErasing = false;
    }

    private void EraseAt(InkCanvas inkCanvas, Point position)
    {
        // A false result means no unlocked stroke was hit, so listeners hear only about passes
        // that changed ink.
        if (!EraseEngine.TryErase(inkCanvas, position, DiameterPx,
                out var removed, out var added))
        {
            return;
        }

        StrokesErased?.Invoke(this, new ErasedStrokesEventArgs(removed, added));
    }

    public event EventHandler<ErasedStrokesEventArgs>? StrokesErased;
}
