using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using App.Core.Models;

namespace App.Annotation;

/// <summary>
/// Active after the user presses the select (cursor) button. The InkCanvas is put into
/// InkCanvasEditingMode.None so the tool handles every pointer itself. Tapping a stroke makes it
/// the selection; dragging on empty canvas creates a rectangular selection of every stroke the
/// rectangle touches; a press on a corner or edge handle of the selection bounds drags that handle
/// (resize); any other press inside the bounds drags the whole selection (move), unless it lands
/// on a different stroke, which then becomes the selection. A selection holding a locked stroke
/// cannot be moved or resized.
/// </summary>
public class SelectTool : IAnnotationTool
{
	/// <summary>
	/// Diameter of the circle a tap tests against each stroke, so a press up to 12 DIPs from a thin
	/// line still selects it.
	/// </summary>
	private const double TapHitTestDiameterPx = 24;
	/// <summary>
	/// A press within 22 DIPs of a handle point starts a resize; this zone reaches inside the
	/// bounds, so near the edges it wins over move.
	/// </summary>
	private const double ResizeHandleHitRadiusPx = 22;
	/// <summary>
	/// Lower limit on the width or height a resize may produce; a move that would go below it is
	/// ignored rather than clamped.
	/// </summary>
	private const double MinSelectionSizePx = 20;

	public ToolType Tool => ToolType.Select;

	private enum DragMode
	{
		None,
		Marquee,
		Move,
		Resize
	}

	public enum HandlePosition
	{
		TopLeft,
		Top,
		TopRight,
		Right,
		BottomRight,
		Bottom,
		BottomLeft,
		Left,
		None
	}

	/// <summary>
	/// The order is clockwise from the top-left, and it sets which handle wins when two hit zones
	/// overlap on a small selection.
	/// </summary>
	public static readonly IReadOnlyList<HandlePosition> AllHandles =
		new[]
		{
			HandlePosition.TopLeft,
			HandlePosition.Top,
			HandlePosition.TopRight,
			HandlePosition.Right,
			HandlePosition.BottomRight,
			HandlePosition.Bottom,
			HandlePosition.BottomLeft,
			HandlePosition.Left
		};

	private List<Stroke> _selectedStrokes = new();
	private DragMode _dragMode = DragMode.None;
	private Point _dragStart;
	private Point _lastPointerPos;
	private Rect _currentBounds;
	private HandlePosition _activeHandle;

	public event EventHandler? SelectionVisualChanged;

	/// <summary>
	/// Current selection. Empty when nothing is selected.
	/// </summary>
	public IReadOnlyList<Stroke> SelectedStrokes => _selectedStrokes;

	/// <summary>
	/// True while the user is dragging to create a marquee.
	/// </summary>
	public bool IsDraggingMarquee => _dragMode == DragMode.Marquee;

	/// <summary>
	/// Stroke selected by the most recent tap. Null when the last pointer down did not select
	/// a stroke by tapping.
	/// </summary>
	public Stroke? LastTapSelectedStroke { get; private set; }

	/// <summary>
	/// The last marquee rect (in InkCanvas DIPs). Cleared on pointer down.
	/// </summary>
	public Rect? LastMarqueeRect { get; private set; }

	public void Activate(InkCanvas inkCanvas)
	{
		// A new tool activation always starts with nothing selected.
		_selectedStrokes = new List<Stroke>();
		inkCanvas.EditingMode = InkCanvasEditingMode.None;
	}

	/// <summary>
	/// Abort an in-flight drag without releasing the visible selection.
	/// </summary>
	public void CancelDrag()
	{
		_dragMode = DragMode.None;
	}

	/// <summary>
	/// Stop an in-flight Move/Resize/Marquee, leaving the visible selection intact.
	/// </summary>
	public void CancelInteraction()
	{
		_dragMode = DragMode.None;
	}

	/// <summary>
	/// Drop strokes from the current selection, e.g. after they have been erased.
	/// </summary>
	public void RemoveFromSelection(IReadOnlyCollection<Stroke> removed)
	{
		if (_selectedStrokes.Count == 0 || removed.Count == 0)
			return;
		// Builds a new list instead of editing the old one, so a list already handed out through
		// SelectedStrokes is never changed.
		var remainder = _selectedStrokes.Where(s => !removed.Contains(s)).ToList();
		// If none of the removed strokes were selected, the event is not raised.
		if (remainder.Count == _selectedStrokes.Count)
			return;
		_selectedStrokes = remainder;
		// With nothing left to drag, a Move or Resize still in progress must stop.
		if (_selectedStrokes.Count == 0)
			_dragMode = DragMode.None;
		SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
	}

	public void ClearSelection()
	{
		if (_selectedStrokes.Count == 0)
			return;
		_selectedStrokes = new List<Stroke>();
		SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Adopt an externally-supplied list of strokes as the current selection without dragging.
	/// </summary>
	public void AdoptSelection(IReadOnlyList<Stroke> strokes)
	{
		_selectedStrokes = strokes.ToList();
		LastTapSelectedStroke = null;
		LastMarqueeRect = null;
		SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
	}

	public Rect GetSelectionBounds()
	{
		if (_selectedStrokes.Count == 0)
			return Rect.Empty;
		// Union of every stroke's bounds; Rect.Empty is returned for an empty selection, so
		// callers must check IsEmpty before using it.
		var bounds = _selectedStrokes[0].GetBounds();
		for (var i = 1; i < _selectedStrokes.Count; i++)
			bounds.Union(_selectedStrokes[i].GetBounds());
		return bounds;
	}

	public void OnPointerDown(InkCanvas inkCanvas, Point position)
	{
		_lastPointerPos = position;
		LastTapSelectedStroke = null;
		LastMarqueeRect = null;

		// Handles and move are only offered when no selected stroke is locked.
		if (_selectedStrokes.Count > 0 &&
			!_selectedStrokes.Any(AnnotationStrokeConverter.IsLocked))
		{
			var bounds = GetSelectionBounds();
			if (TryHitResizeHandle(bounds, position, out var handle))
			{
				DiagnosticLogBuffer.Append(
					"select_tool_diagnostic.log",
					$"Down -> Resize handle={handle} bounds={bounds}");
				_dragMode = DragMode.Resize;
				_activeHandle = handle;
				// Resize scales from this snapshot, not from stroke bounds read again on each
				// move, so stroke width does not build up drift.
				_currentBounds = bounds;
				return;
			}
			if (bounds.Contains(position))
			{
				var reselect = HitTestTopStroke(inkCanvas, position);
				// A stroke that is already selected falls through to Move, so dragging any part of
				// the selection moves all of it.
				if (reselect != null && !_selectedStrokes.Contains(reselect))
				{
					// Another stroke inside the selection bounds was hit: select it instead.
					DiagnosticLogBuffer.Append(
						"select_tool_diagnostic.log",
						"Down -> reselect (other stroke inside bounds)");
					_selectedStrokes = new List<Stroke> { reselect };
					LastTapSelectedStroke = reselect;
					_dragMode = DragMode.None;
					SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
					return;
				}
				DiagnosticLogBuffer.Append(
					"select_tool_diagnostic.log",
					$"Down -> Move bounds={bounds}");
				_dragMode = DragMode.Move;
				return;
			}
		}

		// Reached when nothing is selected, the selection is locked, or the press lies outside the
		// selection bounds.
		var tapped = HitTestTopStroke(inkCanvas, position);
		if (tapped != null)
		{
			DiagnosticLogBuffer.Append(
				"select_tool_diagnostic.log",
				$"Down -> select hit (locked={AnnotationStrokeConverter.IsLocked(tapped)} priorCount={_selectedStrokes.Count})");
			// A tap selects only the stroke it hit; the earlier selection is replaced, not added
			// to.
			_selectedStrokes = new List<Stroke> { tapped };
			LastTapSelectedStroke = tapped;
			_dragMode = DragMode.None;
			SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
		}
		else
		{
			DiagnosticLogBuffer.Append(
				"select_tool_diagnostic.log",
				$"Down -> Marquee start pos=({position.X:F0},{position.Y:F0})");
			// A press on empty canvas keeps the old selection until pointer up, where the marquee
			// replaces it.
			_dragMode = DragMode.Marquee;
			_dragStart = position;
		}
	}

	/// <summary>
	/// Finds the first resize handle of <paramref name="bounds"/> within the handle hit radius
	/// of <paramref name="position"/>.
	/// </summary>
	private bool TryHitResizeHandle(Rect bounds, Point position, out HandlePosition handle)
	{
		// Returns the first match in AllHandles order. The out value TopLeft has no meaning when
		// the method returns false.
		foreach (var candidate in AllHandles)
		{
			var center = GetHandlePoint(bounds, candidate);
			if ((center - position).Length <= ResizeHandleHitRadiusPx)
			{
				handle = candidate;
				return true;
			}
		}
		handle = HandlePosition.TopLeft;
		return false;
	}

	public static Point GetHandlePoint(Rect bounds, HandlePosition handle) =>
		handle switch
		{
			HandlePosition.TopLeft => bounds.TopLeft,
			HandlePosition.Top => new Point(bounds.Left + bounds.Width / 2, bounds.Top),
			HandlePosition.TopRight => bounds.TopRight,
			HandlePosition.Right => new Point(bounds.Right, bounds.Top + bounds.Height / 2),
			HandlePosition.BottomRight => bounds.BottomRight,
			HandlePosition.Bottom => new Point(bounds.Left + bounds.Width / 2, bounds.Bottom),
			HandlePosition.BottomLeft => bounds.BottomLeft,
			HandlePosition.Left => new Point(bounds.Left, bounds.Top + bounds.Height / 2),
			_ => bounds.TopLeft,
		};

	private bool ApplyResize(Point position)
	{
		var oldBounds = _currentBounds;
		// Scaling is anchored at the opposite handle, so that point stays fixed. Example: dragging
		// BottomRight of (0,0,100,50) to (150,100) gives scale 1.5 by 2 about (0,0).
		var oppositePoint = GetHandlePoint(oldBounds, OppositeHandle(_activeHandle));

		// Edge handles change one axis only: Top and Bottom leave X alone, Left and Right leave Y
		// alone. An axis of zero size has nothing to scale, so even a corner handle leaves it alone.
		bool affectsX = _activeHandle is not (HandlePosition.Top or HandlePosition.Bottom) && oldBounds.Width > 0;
		bool affectsY = _activeHandle is not (HandlePosition.Left or HandlePosition.Right) && oldBounds.Height > 0;

		// Math.Abs means dragging past the anchor does not flip the strokes; the size keeps
		// growing and the scale stays positive.
		var newWidth = affectsX
			? Math.Abs(position.X - oppositePoint.X)
			: oldBounds.Width;
		var newHeight = affectsY
			? Math.Abs(position.Y - oppositePoint.Y)
			: oldBounds.Height;

		// The minimum only applies to axes being resized. An axis already under it that stays under
		// it (a straight line's thickness, say) keeps its size instead of refusing the drag, since on
		// so thin a selection a corner handle wins over the edge handle that would lengthen the line.
		if (affectsX && newWidth < MinSelectionSizePx)
		{
			if (oldBounds.Width >= MinSelectionSizePx)
				return false;
			affectsX = false;
		}
		if (affectsY && newHeight < MinSelectionSizePx)
		{
			if (oldBounds.Height >= MinSelectionSizePx)
				return false;
			affectsY = false;
		}

		// Dividing by an old size of zero would give infinity, but no axis of zero size is one
		// being resized.
		var scaleX = affectsX ? newWidth / oldBounds.Width : 1.0;
		var scaleY = affectsY ? newHeight / oldBounds.Height : 1.0;

		var scaleMatrix = Matrix.Identity;
		scaleMatrix.ScaleAt(scaleX, scaleY, oppositePoint.X, oppositePoint.Y);

		foreach (var stroke in _selectedStrokes)
			stroke.Transform(scaleMatrix, applyToStylusTip: true);

		// The new bounds are the old ones mapped through the same scale about the anchor. They are
		// used as the base for the next move.
		_currentBounds = new Rect(
			oppositePoint.X + (oldBounds.Left - oppositePoint.X) * scaleX,
			oppositePoint.Y + (oldBounds.Top - oppositePoint.Y) * scaleY,
			oldBounds.Width * scaleX,
			oldBounds.Height * scaleY);
		return true;
	}

	public static HandlePosition OppositeHandle(HandlePosition handle) =>
		handle switch
		{
			HandlePosition.TopLeft => HandlePosition.BottomRight,
			HandlePosition.Top => HandlePosition.Bottom,
			HandlePosition.TopRight => HandlePosition.BottomLeft,
			HandlePosition.Right => HandlePosition.Left,
			HandlePosition.BottomRight => HandlePosition.TopLeft,
			HandlePosition.Bottom => HandlePosition.Top,
			HandlePosition.BottomLeft => HandlePosition.TopRight,
			HandlePosition.Left => HandlePosition.Right,
			_ => HandlePosition.TopLeft,
		};

	public void OnPointerMove(InkCanvas inkCanvas, Point position)
	{
		switch (_dragMode)
		{
			case DragMode.Move:
			{
				// Movement is measured from the previous pointer position, not from the drag
				// start, so each step adds to the last one.
				var dx = position.X - _lastPointerPos.X;
				var dy = position.Y - _lastPointerPos.Y;
				if (dx != 0 || dy != 0)
				{
					var matrix = Matrix.Identity;
					matrix.Translate(dx, dy);
					foreach (var stroke in _selectedStrokes)
						stroke.Transform(matrix, applyToStylusTip: false);
					SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
				}
				break;
			}
			case DragMode.Resize:
			{
				if (ApplyResize(position))
					SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
				break;
			}
		}
		// Updated in every mode, so a later Move never jumps by the distance covered during a
		// marquee or resize.
		_lastPointerPos = position;
	}

	public void OnPointerUp(InkCanvas inkCanvas, Point position)
	{
		if (_dragMode == DragMode.Marquee)
		{
			var marqueeRect = new Rect(_dragStart, position);
			// A click with no real drag clears the selection, so clicking on empty canvas
			// deselects.
			if (marqueeRect.Width < 1 || marqueeRect.Height < 1)
			{
				_selectedStrokes = new List<Stroke>();
			}
			else
			{
				// The closed rectangle is used as a lasso. A hit needs only 1% of a stroke inside
				// it, which counts as touching.
				var lasso = new[]
				{
					marqueeRect.TopLeft,
					marqueeRect.TopRight,
					marqueeRect.BottomRight,
					marqueeRect.BottomLeft,
					marqueeRect.TopLeft,
				};
				_selectedStrokes = inkCanvas.Strokes
					.Where(s => s.HitTest(lasso, 1))
					.ToList();
				LastMarqueeRect = marqueeRect;
				DiagnosticLogBuffer.Append(
					"select_tool_diagnostic.log",
					$"Up -> Marquee rect={marqueeRect} selected={_selectedStrokes.Count}");
			}
		}

		_dragMode = DragMode.None;
		// Raised on every pointer up, even when the selection did not change.
		SelectionVisualChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Returns the topmost stroke on the canvas hit by a tap at <paramref name="position"/>,
	/// or null when no stroke is hit.
	/// </summary>
	private static Stroke? HitTestTopStroke(InkCanvas inkCanvas, Point position)
	{
		// Walks from the end of the collection, since later strokes are drawn on top.
		for (var i = inkCanvas.Strokes.Count - 1; i >= 0; i--)
		{
			var stroke = inkCanvas.Strokes[i];
			if (stroke.HitTest(position, TapHitTestDiameterPx))
				return stroke;
		}
		return null;
	}
}
