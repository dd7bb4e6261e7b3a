/*
 * Switches the InkCanvas out of ink mode so pointer input neither draws nor erases. The tool's own
 * pointer callbacks do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using App.Core.Models;

namespace App.Annotation;

public class MoveContentTool : IAnnotationTool
{
    public ToolType Tool => ToolType.Move;

    public void Activate(InkCanvas inkCanvas)
    {
        inkCanvas.EditingMode = InkCanvasEditingMode.None;
    }

    public void OnPointerDown(InkCanvas inkCanvas, Point position) { }
    public void OnPointerMove(InkCanvas inkCanvas, Point position) { }
    public void OnPointerUp(InkCanvas inkCanvas, Point position) { }
}
