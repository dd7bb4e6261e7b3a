/*
 * Contract for annotation tools: Activate prepares the canvas, the pointer callbacks deliver
 * input, and CancelInteraction does nothing by default.
 */
using System.Windows;
using System.Windows.Controls;
using App.Core.Models;

namespace App.Annotation;

public interface IAnnotationTool
{
    ToolType Tool { get; }
    void Activate(InkCanvas inkCanvas);
    void OnPointerDown(InkCanvas inkCanvas, Point position);
    void OnPointerMove(InkCanvas inkCanvas, Point position);
    void OnPointerUp(InkCanvas inkCanvas, Point position);
    public void CancelInteraction() { }
}
