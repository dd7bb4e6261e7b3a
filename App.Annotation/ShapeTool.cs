/*
 * Creates shape strokes from a press-and-release gesture. Pointer down records the anchor. Pointer
 * up hands the anchor and release point to ShapeGeometryBuilder, wraps the points in a Stroke and
 * raises ShapeCompleted. The stroke is never added to the canvas here, so the event handler owns
 * it. Moves are ignored, so nothing is drawn during the drag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using App.Core.Models;

namespace App.Annotation;

public enum ShapeKind
{
	Rectangle,
	Ellipse,
	Triangle,
	Line,
	Arrow
}

/// <summary>
/// Drag-from-pointer-down to pointer-up shape creator.
/// Emits a single sampled-path <see cref="Stroke"/>.
/// </summary>
public class ShapeTool : IAnnotationTool
{
	private Point? _dragStart;

	public event EventHandler<Stroke>? ShapeCompleted;

	public ToolType Tool => ToolType.Shape;

	public ShapeKind CurrentShape { get; set; } = ShapeKind.Rectangle;

	public string Color { get; set; } = PenTool.ColorPresets[1];

	public double ThicknessPx { get; set; } = 3;

	/// <summary>Snapshots the current drag anchor (null when no shape gesture is in flight).</summary>
	public Point? DragStart => _dragStart;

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
		// If a second down arrives before an up, the first anchor is kept.
		_dragStart ??= position;
	}

	public void OnPointerMove(InkCanvas inkCanvas, Point position)
	{
	}

	public void OnPointerUp(InkCanvas inkCanvas, Point position)
	{
		if (_dragStart is not { } start)
			return;
		// The anchor is cleared before building, so a rejected, too-small drag also ends the
		// gesture.
		_dragStart = null;

		var points = ShapeGeometryBuilder.Build(CurrentShape, start, position);
		// Fewer than two points means the builder rejected the drag, and no event is raised.
		if (points.Count < 2)
			return;

		var stroke = new Stroke(new StylusPointCollection(
				points.Select(p => new StylusPoint(p.X, p.Y))))
		{
			// Pen drawing attributes are requested here, not Shape ones.
			DrawingAttributes = AnnotationStrokeConverter.BuildDrawingAttributes(
				Color,
				ThicknessPx,
				ToolType.Pen)
		};

		ShapeCompleted?.Invoke(this, stroke);
	}
}
