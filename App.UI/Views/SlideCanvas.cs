/*
 * Draws the dashed selection box and handles, and runs two pointer gestures on the slide canvas:
 * arranging a single slide element with its overlapping ink, and moving all slide content at once.
 * Pointer-down handlers decide which gesture starts and record state in shared fields: the
 * arranged element, drag mode, last pointer position and attached strokes. The update methods then
 * change element fractions and ink transforms. The end or abort methods commit the change by
 * syncing strokes and raising ArrangeEdited, or revert it. Content moves and layout resets are
 * pushed to the undo manager as slide transforms, after the pre-move layout has been captured once
 * per slide.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using UserControl = System.Windows.Controls.UserControl;
using App.Annotation;
using App.Core.Models;
using Clipboard = System.Windows.Clipboard;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace App.UI.Views;

public partial class SlideCanvas : UserControl
{
    /// <summary>
    /// Rebuilds the overlay from whichever selection is active. Selected ink strokes take priority
    /// over an arranged element, and both need the select tool to be active. With neither, the
    /// overlay is removed.
    /// </summary>
    private void UpdateSelectionVisualOverlay()
    {
        ReportSelectionLockState();

        Rect bounds;
        bool locked;
        if (_toolbox?.ActiveTool is SelectTool { SelectedStrokes.Count: > 0 } sel)
        {
            bounds = sel.GetSelectionBounds();
            // The box counts as locked only when every selected stroke is locked. A single
            // unlocked stroke keeps the handles visible.
            locked = sel.SelectedStrokes.All(AnnotationStrokeConverter.IsLocked);
        }
        else if (_toolbox?.ActiveTool is SelectTool && _arrangedElement is { } arranged)
        {
            // An arranged element uses its unrotated canvas rect, so a rotated element's box does
            // not follow its rotation.
            bounds = GetElementCanvasRect(arranged);
            locked = arranged.IsLocked;
        }
        else
        {
            HideSelectionVisualOverlay();
            return;
        }

        // Locked and unlocked selections share one layout and differ only in outline brush and
        // handle visibility.
        var stroke = locked ? LockedSelectBoxStroke : SelectBoxStroke;

        // The box and handle rectangles are created lazily and reused across updates. Only size,
        // margin and stroke change afterwards, which avoids re-adding children to RootGrid on
        // every pointer move.
        if (_selectionBoundsVisual == null)
        {
            _selectionBoundsVisual = new Rectangle
            {
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = Brushes.Transparent,
            };
            // Left/Top alignment plus a margin positions the box in RootGrid coordinates, so
            // bounds are treated as canvas pixels.
            RootGrid.Children.Add(_selectionBoundsVisual);
        }

        _selectionBoundsVisual.Stroke = stroke;
        _selectionBoundsVisual.Width = bounds.Width;
        _selectionBoundsVisual.Height = bounds.Height;
        _selectionBoundsVisual.Margin = new Thickness(bounds.Left, bounds.Top, 0, 0);

        // Handle dots are keyed by handle position in a dictionary, so each handle has at most one
        // visual.
        foreach (var handle in SelectTool.AllHandles)
        {
            if (!_selectionHandleVisuals.TryGetValue(handle, out var dot))
            {
                dot = new Rectangle
                {
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Width = SelectionHandleSizePx,
                    Height = SelectionHandleSizePx,
                    StrokeThickness = 1.5,
                    Fill = Brushes.White,
                };
                RootGrid.Children.Add(dot);
                _selectionHandleVisuals[handle] = dot;
            }

            dot.Stroke = stroke;
            // Locked selections keep the box but collapse the handles, so no resize affordance is
            // shown.
            dot.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
            var p = SelectTool.GetHandlePoint(bounds, handle);
            // The dot's top-left corner is placed 9 px up and left of the handle point returned by
            // SelectTool.
            dot.Margin = new Thickness(p.X - 9, p.Y - 9, 0, 0);
        }
    }

    /// <summary>
    /// Nulling the box and clearing the dictionary makes the next UpdateSelectionVisualOverlay
    /// recreate the visuals from scratch.
    /// </summary>
    private void HideSelectionVisualOverlay()
    {
        if (_selectionBoundsVisual != null)
            RootGrid.Children.Remove(_selectionBoundsVisual);
        _selectionBoundsVisual = null;

        foreach (var dot in _selectionHandleVisuals.Values)
            RootGrid.Children.Remove(dot);
        _selectionHandleVisuals.Clear();
    }

    // ===== Present Mode element-arrange gesture =====

    public bool AllowElementArrange { get; set; }

    /// <summary>
    /// Arranging is possible when the flag is set, or when at least one element on the slide was
    /// inserted in present mode. In that second case only those elements are eligible (see
    /// ArrangeableElements).
    /// </summary>
    private bool AnyArrangeAllowed =>
        AllowElementArrange || (Slide?.Elements.Any(el => el.InsertedInPresentMode) ?? false);

    /// <summary>
    /// Sets the arranged element directly, without any lock or eligibility check, and redraws the
    /// overlay.
    /// </summary>
    public void ArrangeElement(SlideElement element)
    {
        _arrangedElement = element;
        UpdateSelectionVisualOverlay();
    }

    private void ClearArrangedElement()
    {
        // The early return skips the overlay refresh when nothing was arranged.
        if (_arrangedElement == null) return;

        _arrangedElement = null;
        _arrangeDrag = ArrangeDragMode.None;
        UpdateSelectionVisualOverlay();
    }

    /// <summary>
    /// Element X, Y, Width and Height are stored as fractions and are scaled to canvas pixels by
    /// SlideWidth/SlideHeight. Every conversion back divides by the same factors.
    /// </summary>
    private static Rect GetElementCanvasRect(SlideElement element) => new(
        element.X * SlideWidth,
        element.Y * SlideHeight,
        element.Width * SlideWidth,
        element.Height * SlideHeight);

    /// <summary>
    /// Axis-aligned bounds of the element rotated about its centre. Example: a 100×50 rect at 90°
    /// gives cos 0 and sin 1, so w = 50 and h = 100 around the same centre.
    /// </summary>
    private static Rect GetElementRotatedBoundsCanvasRect(SlideElement element)
    {
        var r = GetElementCanvasRect(element);
        if (element.Rotation == 0) return r;

        var cx = r.X + r.Width / 2;
        var cy = r.Y + r.Height / 2;
        var rad = element.Rotation * Math.PI / 180.0;
        var cosA = Math.Abs(Math.Cos(rad));
        var sinA = Math.Abs(Math.Sin(rad));
        // Absolute cos and sin keep the width and height positive for any quadrant of rotation.
        var w = r.Width * cosA + r.Height * sinA;
        var h = r.Width * sinA + r.Height * cosA;
        return new Rect(cx - w / 2, cy - h / 2, w, h);
    }

    /// <summary>
    /// Decides what a press does while the select tool is active. A plain tap on ink overlapping an
    /// element selects that element, or on a second tap starts moving it. During a marquee press,
    /// handles start a resize, the element body starts a move, and another element gets selected.
    /// Anything else clears the arrangement.
    /// </summary>
    private void HandleArrangeAfterPointerDown(Point pos)
    {
        if (!AnyArrangeAllowed) return;
        if (_toolbox?.ActiveTool is not SelectTool select) return;
        // A drag already in progress ignores further downs, for example a second pointer.
        if (_arrangeDrag != ArrangeDragMode.None) return;

        // Attached ink of any arranged element consumes the tap and grabs the whole
        // element group (ink + element move/resize).
        if (!select.IsDraggingMarquee)
        {
            // Only strokes overlapping an arrangeable element count as attached ink. The topmost
            // such element by ZIndex becomes the owner.
            if (select.LastTapSelectedStroke is { } tappedStroke)
            {
                var owner = FindElementOwningStroke(tappedStroke);
                if (owner != null)
                {
                    select.CancelDrag();
                    select.ClearSelection();
                    DiagnosticLogBuffer.Append("select_tool_diagnostic.log",
                        $"ArrangeGroup: tap on attached ink -> element group");

                    // The first tap on an element's ink only selects it. A later press on ink of
                    // the already arranged element starts a move, unless the element is locked.
                    if (ReferenceEquals(owner, _arrangedElement))
                    {
                        // _arrangeSelectedOnThisDown blocks a drag on the same press that selected
                        // the element. It stays set until EndArrangeDrag clears it.
                        if (!owner.IsLocked && !ReferenceEquals(owner, _arrangeSelectedOnThisDown))
                        {
                            _arrangeDrag = ArrangeDragMode.Move;
                            _arrangeLastPos = pos;
                            _arrangeAttachedStrokes = GetStrokesAttachedTo(owner, includeLocked: false);
                        }
                    }
                    else
                    {
                        // Switching to another owner only selects it. No drag starts until a later
                        // press.
                        _arrangedElement = owner;
                        _arrangeSelectedOnThisDown = owner;
                        UpdateSelectionVisualOverlay();
                    }
                    return;
                }
            }

            // A tap on empty space, or on ink not overlapping any arrangeable element, drops the
            // arranged element.
            ClearArrangedElement();
            return;
        }

        if (_arrangedElement is { } arrangedForMarquee)
        {
            // justCreated is true while the element was selected during the current press
            // sequence, so it cannot be resized or moved yet.
            var justCreated = ReferenceEquals(arrangedForMarquee, _arrangeSelectedOnThisDown);
            var marqueeRect = GetElementCanvasRect(arrangedForMarquee);
            // Handles are tested before the body, so a press on a corner handle inside the rect
            // resizes rather than moves.
            if (!arrangedForMarquee.IsLocked && !justCreated &&
                TryHitArrangeHandle(marqueeRect, pos, out _arrangeHandle))
            {
                _arrangeDrag = ArrangeDragMode.Resize;
                _arrangeStartRect = marqueeRect;
                _arrangePrevRect = marqueeRect;
                _arrangeLastPos = pos;
                _arrangeAttachedStrokes = GetStrokesAttachedTo(arrangedForMarquee, includeLocked: false);
                select.CancelDrag();
                return;
            }

            if (marqueeRect.Contains(pos))
            {
                // A locked or just-selected element still consumes the press (CancelDrag below),
                // so the marquee does not start over it.
                if (!arrangedForMarquee.IsLocked && !justCreated)
                {
                    _arrangeDrag = ArrangeDragMode.Move;
                    _arrangeLastPos = pos;
                    _arrangeAttachedStrokes = GetStrokesAttachedTo(arrangedForMarquee, includeLocked: false);
                }
                select.CancelDrag();
                return;
            }
        }

        // Topmost arrangeable element under the pointer. Selection happens without starting a
        // drag.
        if (HitTestArrangeableElement(pos) is { } targeted)
        {
            _arrangedElement = targeted;
            _arrangeSelectedOnThisDown = targeted;
            select.CancelDrag();
            UpdateSelectionVisualOverlay();
            return;
        }

        ClearArrangedElement();
    }

    /// <summary>
    /// Applies one pointer move to the active arrange drag and then redraws the overlay. Nothing
    /// happens while no element is arranged or no drag mode is set.
    /// </summary>
    private void UpdateArrangeDrag(Point pos)
    {
        var element = _arrangedElement;
        if (element == null || _arrangeDrag == ArrangeDragMode.None) return;

        if (_arrangeDrag == ArrangeDragMode.Move)
        {
            var prev = GetElementCanvasRect(element);
            // The lower clamp keeps at least MinArrangeVisiblePx of the element's right or bottom
            // side on the canvas. Example: width 200 means X cannot go below MinArrangeVisiblePx −
            // 200. The upper bounds are fixed pixel limits.
            var newX = Math.Clamp(prev.X + (pos.X - _arrangeLastPos.X),
                MinArrangeVisiblePx - prev.Width, 1860);
            var newY = Math.Clamp(prev.Y + (pos.Y - _arrangeLastPos.Y),
                MinArrangeVisiblePx - prev.Height, 1020);
            element.X = newX / SlideWidth;
            element.Y = newY / SlideHeight;
            // The last position advances even when clamping ate the movement. Pointer travel past
            // a limit is therefore dropped, not stored up for later.
            _arrangeLastPos = pos;

            // Strokes move by the clamped delta, not the raw pointer delta, so ink stays aligned
            // with the element at the limits.
            var dx = newX - prev.X;
            var dy = newY - prev.Y;
            if (_arrangeAttachedStrokes.Count > 0 && (dx != 0 || dy != 0))
            {
                var m = Matrix.Identity;
                m.Translate(dx, dy);
                foreach (var s in _arrangeAttachedStrokes)
                    s.Transform(m, applyToStylusTip: false);
            }
        }
        else
        {
            ApplyArrangeResize(element, pos);
        }

        UpdateSelectionVisualOverlay();
    }

    /// <summary>
    /// Resizes against a fixed anchor: the handle opposite the one grabbed, taken from the rect at
    /// drag start. Attached ink is rescaled step by step from the previous rect.
    /// </summary>
    private void ApplyArrangeResize(SlideElement element, Point pos)
    {
        var r0 = _arrangeStartRect;
        var anchor = SelectTool.GetHandlePoint(r0, SelectTool.OppositeHandle(_arrangeHandle));

        // Top/Bottom handles change only height, Left/Right only width, and the remaining (corner)
        // handles change both.
        var resizesX = _arrangeHandle is not (SelectTool.HandlePosition.Top
            or SelectTool.HandlePosition.Bottom);
        var resizesY = _arrangeHandle is not (SelectTool.HandlePosition.Right
            or SelectTool.HandlePosition.Left);

        // Size is the distance from the anchor. Example: anchor X 100 and pointer X 400 give newW
        // 300. With the pointer at X −50, newW is 150 and newLeft is −50, so dragging past the
        // anchor flips the side.
        var newW = resizesX ? Math.Abs(pos.X - anchor.X) : r0.Width;
        var newH = resizesY ? Math.Abs(pos.Y - anchor.Y) : r0.Height;
        // A size below the minimum rejects the whole step. The element and ink keep their last
        // accepted size, and _arrangePrevRect is not updated.
        if ((resizesX && newW < MinArrangeSizePx) || (resizesY && newH < MinArrangeSizePx)) return;

        var newLeft = resizesX ? Math.Min(anchor.X, pos.X) : r0.Left;
        var newTop = resizesY ? Math.Min(anchor.Y, pos.Y) : r0.Top;
        element.X = newLeft / SlideWidth;
        element.Y = newTop / SlideHeight;
        element.Width = newW / SlideWidth;
        element.Height = newH / SlideHeight;

        var newRect = new Rect(newLeft, newTop, newW, newH);
        // The positive-size check on the previous rect prevents division by zero in the scale
        // factors.
        if (_arrangeAttachedStrokes.Count > 0 && _arrangePrevRect.Width > 0 && _arrangePrevRect.Height > 0
            && _arrangePrevRect != newRect)
        {
            var m = Matrix.Identity;
            // The scale is relative to the previous step, about the anchor. Example: previous
            // width 200 and new width 300 give 1.5, applied to strokes already scaled by earlier
            // steps. Stylus tips scale too, so stroke thickness follows.
            m.ScaleAt(newRect.Width / _arrangePrevRect.Width, newRect.Height / _arrangePrevRect.Height, anchor.X, anchor.Y);
            foreach (var s in _arrangeAttachedStrokes)
                s.Transform(m, applyToStylusTip: true);
        }
        // Tracked after every accepted step so the next scale factor is incremental.
        _arrangePrevRect = newRect;
    }

    /// <summary>
    /// Raised after an arrange drag, a content move or a slide transform has changed element or ink
    /// geometry.
    /// </summary>
    public event EventHandler? ArrangeEdited;

    public event EventHandler<ArrangeUndoEventArgs>? ArrangeUndoRecorded;

    public event EventHandler<System.Windows.Point?>? EditorCursorMoved;

    public event EventHandler<string>? EditorStatus;

    /// <summary>
    /// Ends any arrange drag and commits it rather than reverting. Moved ink is synced to the
    /// model, and listeners are notified only if a drag was actually active.
    /// </summary>
    private void EndArrangeDrag()
    {
        var endedDrag = _arrangeDrag != ArrangeDragMode.None;
        _arrangeDrag = ArrangeDragMode.None;
        _arrangeSelectedOnThisDown = null;
        if (endedDrag)
        {
            if (_arrangeAttachedStrokes.Count > 0)
                SyncStrokesToModel(_arrangeAttachedStrokes);
            ArrangeEdited?.Invoke(this, EventArgs.Empty);
        }
        // The attached-stroke list is cleared in every case, so no later drag reuses strokes
        // captured for another element.
        _arrangeAttachedStrokes.Clear();
    }

    /// <summary>
    /// Attachment is purely geometric: any stroke whose bounds intersect the element's unrotated
    /// rect. Locked strokes are excluded unless includeLocked is set.
    /// </summary>
    private List<Stroke> GetStrokesAttachedTo(SlideElement element, bool includeLocked)
    {
        var r = GetElementCanvasRect(element);
        var result = new List<Stroke>();
        foreach (var stroke in AnnotationInkCanvas.Strokes)
        {
            if (!includeLocked && AnnotationStrokeConverter.IsLocked(stroke))
                continue;
            if (r.IntersectsWith(stroke.GetBounds()))
                result.Add(stroke);
        }
        return result;
    }

    /// <summary>
    /// Stops every pointer gesture in a fixed order. An arrange drag is committed as it stands,
    /// while a content move is reverted by AbortContentMoveDrag.
    /// </summary>
    private void CancelInFlightPointerInteraction()
    {
        _toolbox?.ActiveTool?.CancelInteraction();
        EndArrangeDrag();
        AbortContentMoveDrag();
        EndBoxDragVisual();
        _contentMoveOwnerStylusId = null;
        EndStylusPinch();
    }

    /// <summary>
    /// Releases only touch captures, leaving mouse and stylus captures alone.
    /// </summary>
    private void ReleaseTouchCapturesOnly()
    {
        // The captured touches are copied to a list first, so releasing a capture does not alter
        // the sequence being enumerated.
        foreach (var touch in AnnotationInkCanvas.TouchesCaptured.ToList())
            AnnotationInkCanvas.ReleaseTouchCapture(touch);
    }

    /// <summary>
    /// Returns the first handle, in AllHandles order, within ArrangeHandleHitRadiusPx of the
    /// pointer. Overlapping hit circles on small rects resolve to the earlier handle.
    /// </summary>
    private bool TryHitArrangeHandle(Rect bounds, Point pos, out SelectTool.HandlePosition handle)
    {
        foreach (var h in SelectTool.AllHandles)
        {
            var p = SelectTool.GetHandlePoint(bounds, h);
            if ((p - pos).Length <= ArrangeHandleHitRadiusPx)
            {
                handle = h;
                return true;
            }
        }

        handle = default;
        return false;
    }

    /// <summary>
    /// Grouped elements are never arrangeable. Without AllowElementArrange, only present-mode
    /// insertions qualify. With no slide, the result is empty.
    /// </summary>
    private IEnumerable<SlideElement> ArrangeableElements() =>
        Slide != null
            ? Slide.Elements.Where(el => !el.GroupId.HasValue && (AllowElementArrange || el.InsertedInPresentMode))
            : [];

    /// <summary>
    /// Picks the highest ZIndex among elements whose unrotated rect contains the point. Because
    /// LINQ ordering is stable, ties go to the element listed first.
    /// </summary>
    private SlideElement? HitTestArrangeableElement(Point pos) =>
        ArrangeableElements()
            .Where(el => GetElementCanvasRect(el).Contains(pos))
            .OrderByDescending(el => el.ZIndex)
            .FirstOrDefault();

    private SlideElement? FindElementOwningStroke(Stroke stroke)
    {
        var strokeBounds = stroke.GetBounds();
        return ArrangeableElements()
            .Where(el => GetElementCanvasRect(el).IntersectsWith(strokeBounds))
            .OrderByDescending(el => el.ZIndex)
            .FirstOrDefault();
    }

    /// <summary>
    /// After a marquee release, arranges the topmost eligible element that lies entirely inside the
    /// marquee. This replaces the ink selection with the element.
    /// </summary>
    private void HandleArrangeAfterPointerUp()
    {
        if (!AnyArrangeAllowed) return;
        if (_toolbox?.ActiveTool is not SelectTool select) return;
        if (select.LastMarqueeRect is not { } rect) return;

        // Containment must be full: an element only partly inside the marquee is not picked.
        var target = ArrangeableElements()
            .Where(el => rect.Contains(GetElementCanvasRect(el)))
            .OrderByDescending(el => el.ZIndex)
            .FirstOrDefault();

        if (target == null) return;

        select.ClearSelection();
        _arrangedElement = target;
        UpdateSelectionVisualOverlay();
        DiagnosticLogBuffer.Append("select_tool_diagnostic.log",
            $"ArrangeGroup: marquee contains element -> element group");
    }

    /// <summary>
    /// Starts a whole-slide content move. This runs only on a non-editable canvas with the
    /// move-content tool active.
    /// </summary>
    private void HandleContentMoveAfterPointerDown(Point pos)
    {
        if (IsEditable) return;
        if (_toolbox?.ActiveTool is not MoveContentTool) return;

        // Captured before any change, so the stored originals reflect the layout before the first
        // move on this slide.
        CaptureOriginalLayoutIfNeeded();

        _contentMoveDragging = true;
        _contentMoveLastPos = pos;
        _contentMoveTotalDx = 0;
        _contentMoveTotalDy = 0;
        // The slide and stroke collection are pinned for the drag. ApplyContentMoveDelta moves ink
        // only while the canvas still shows that same collection.
        _contentMoveTargetSlide = Slide;
        _contentMoveTargetStrokes = AnnotationInkCanvas.Strokes;
    }

    private void UpdateContentMoveDrag(Point pos)
    {
        if (!_contentMoveDragging || Slide == null) return;

        // The per-move delta comes from the previous position, which advances even if clamping
        // later reduces the delta to zero.
        var dx = pos.X - _contentMoveLastPos.X;
        var dy = pos.Y - _contentMoveLastPos.Y;
        _contentMoveLastPos = pos;

        // The union of all element and ink bounds is clamped as one block, so content keeps its
        // relative layout.
        var union = ComputeContentUnionRect();
        if (union == null) return;
        var bounds = union.Value;

        // Keeps the content union inside fixed ranges: −1920 to 3840 px horizontally and −1080 to
        // 2160 px vertically.
        dx = ClampContentMoveDelta(dx, bounds.Left, bounds.Right, -1920, 1920 * 2);
        dy = ClampContentMoveDelta(dy, bounds.Top, bounds.Bottom, -1080, 1080 * 2);

        // A zero result after clamping means no change, no undo total and no overlay refresh.
        if (dx == 0 && dy == 0) return;

        ApplyContentMoveDelta(dx, dy);
        _contentMoveChangedAnything = true;

        _contentMoveTotalDx += dx;
        _contentMoveTotalDy += dy;

        UpdateSelectionVisualOverlay();
    }

    /// <summary>
    /// Shifts every element of the pinned slide by the pixel delta converted to fractions, and
    /// translates the canvas ink by the same pixels.
    /// </summary>
    private void ApplyContentMoveDelta(double dx, double dy)
    {
        var slide = _contentMoveTargetSlide;
        if (slide == null || (dx == 0 && dy == 0)) return;

        foreach (var el in slide.Elements)
        {
            el.X += dx / SlideWidth;
            el.Y += dy / SlideHeight;
        }

        var targetStrokes = _contentMoveTargetStrokes;
        // Ink is moved only if the canvas still holds the stroke collection captured at drag
        // start.
        if (targetStrokes is { Count: > 0 } && ReferenceEquals(targetStrokes, AnnotationInkCanvas.Strokes))
        {
            var m = Matrix.Identity;
            m.Translate(dx, dy);
            foreach (var s in targetStrokes)
                s.Transform(m, false);
        }
    }

    /// <summary>
    /// Limits a delta so the span [lo, hi] stays within [min, max]. Example: lo 100, hi 500, min
    /// −1920, max 3840 allow −2020 to 3340. If the span is wider than the range, so that minDelta
    /// &gt; maxDelta, the axis is frozen at 0.
    /// </summary>
    private static double ClampContentMoveDelta(double delta, double lo, double hi, double min, double max)
    {
        var minDelta = min - lo;
        var maxDelta = max - hi;
        return !(minDelta > maxDelta) ? Math.Clamp(delta, minDelta, maxDelta) : 0;
    }

    /// <summary>
    /// Commits a content move: captures are released first. With a real change, the ink is synced
    /// and one undo step is pushed. The totals are not reset here, only on the next press.
    /// </summary>
    private void EndContentMoveDrag()
    {
        if (!_contentMoveDragging) return;

        _contentMoveDragging = false;
        _contentMoveOwnerStylusId = null;
        _contentMoveTargetSlide = null;
        _contentMoveTargetStrokes = null;
        ReleaseAllInputCaptures();
        if (!_contentMoveChangedAnything) return;

        _contentMoveChangedAnything = false;
        SyncStrokesToModel(AnnotationInkCanvas.Strokes);
        if (Slide != null && _toolbox != null)
        {
            // The undo step is a slide transform with scale 1 and the accumulated pixel offsets.
            if (_contentMoveTotalDx != 0 || _contentMoveTotalDy != 0)
                _toolbox.UndoManager.PushSlideTransform(Slide.Id, 1, _contentMoveTotalDx, _contentMoveTotalDy);
        }

        const string diagFile = "move_content_diagnostic.log";
        DiagnosticLogBuffer.Append(diagFile,
            $"MoveDrag end totalDx={_contentMoveTotalDx:F1} totalDy={_contentMoveTotalDy:F1} " +
            $"elements={Slide?.Elements.Count ?? 0} strokes={AnnotationInkCanvas.Strokes.Count}");

        ArrangeEdited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cancels a content move without an undo step. Any partial move is undone by applying the
    /// negated totals.
    /// </summary>
    private void AbortContentMoveDrag()
    {
        if (!_contentMoveDragging) return;

        _contentMoveDragging = false;

        if (_contentMoveChangedAnything)
        {
            // This runs before the target slide and strokes are nulled, because
            // ApplyContentMoveDelta reads them.
            ApplyContentMoveDelta(-_contentMoveTotalDx, -_contentMoveTotalDy);
            DiagnosticLogBuffer.Append("move_content_diagnostic.log",
                $"MoveDrag ABORTED - reverted partial move dx={_contentMoveTotalDx:F1} dy={_contentMoveTotalDy:F1}");
        }
        else
        {
            DiagnosticLogBuffer.Append("move_content_diagnostic.log",
                "MoveDrag ABORTED (multi-touch/manipulation interrupted a false single-touch start) " +
                "- discarded, no undo step");
        }

        _contentMoveChangedAnything = false;
        _contentMoveTotalDx = 0;
        _contentMoveTotalDy = 0;
        _contentMoveTargetSlide = null;
        _contentMoveTargetStrokes = null;
        ReleaseAllInputCaptures();
    }

    /// <summary>
    /// Returns null when there are no elements and no non-empty stroke bounds. Callers treat that
    /// as nothing to move or fit.
    /// </summary>
    private Rect? ComputeContentUnionRect()
    {
        if (Slide == null) return null;
        Rect? bounds = null;
        foreach (var el in Slide.Elements)
        {
            var er = GetElementBoundsForUnion(el);
            bounds = bounds.HasValue ? Rect.Union(bounds.Value, er) : er;
        }
        foreach (var stroke in AnnotationInkCanvas.Strokes)
        {
            var sr = stroke.GetBounds();
            // Empty stroke bounds are skipped, because Rect.Union with an empty rect would not add
            // a real area.
            if (sr.IsEmpty) continue;
            bounds = bounds.HasValue ? Rect.Union(bounds.Value, sr) : sr;
        }
        return bounds;
    }

    /// <summary>
    /// Unlike GetElementCanvasRect, this flips negative widths and heights, which a WPF Rect does
    /// not accept.
    /// </summary>
    private static Rect GetElementBoundsForUnion(SlideElement element)
    {
        var l = element.X * SlideWidth;
        var t = element.Y * SlideHeight;
        var w = element.Width * SlideWidth;
        var h = element.Height * SlideHeight;
        // Example: left 300 px with width −100 becomes left 200 px and width 100.
        if (w < 0) { l += w; w = -w; }
        if (h < 0) { t += h; h = -h; }
        return new Rect(l, t, w, h);
    }

    /// <summary>
    /// Brings overflowing content back into view. If the union of content lies within the slide
    /// rect, nothing changes. Otherwise the union of the slide and content is fitted into the slide
    /// with a margin.
    /// </summary>
    public void ResetContentLayout()
    {
        if (Slide == null) return;

        var canvas = new Rect(0, 0, SlideWidth, SlideHeight);
        var union = ComputeContentUnionRect();
        if (union == null || canvas.Contains(union.Value))
        {
            DiagnosticLogBuffer.Append("move_content_diagnostic.log",
                $"Reset no-op (content within slide) elements={Slide.Elements.Count} " +
                $"strokes={AnnotationInkCanvas.Strokes.Count}");
            return;
        }

        // The slide rect is included so content that only overflows on one side keeps its relation
        // to the slide's origin.
        var target = Rect.Union(canvas, union.Value);
        var (scale, offsetX, offsetY) = ContentFitMath.ComputeFitTransform(
            target, SlideWidth, SlideHeight,
            ResetFitMarginFraction);

        DiagnosticLogBuffer.Append("move_content_diagnostic.log",
            $"Reset union=({target.X:F0},{target.Y:F0},{target.Width:F0}x{target.Height:F0}) " +
            $"scale={scale:F4} offset=({offsetX:F1},{offsetY:F1}) " +
            $"elements={Slide.Elements.Count} strokes={AnnotationInkCanvas.Strokes.Count} " +
            $"identity={ContentFitMath.IsIdentity(scale, offsetX, offsetY)}");

        // No transform and no undo step are produced when the fit yields an identity.
        if (ContentFitMath.IsIdentity(scale, offsetX, offsetY)) return;

        CaptureOriginalLayoutIfNeeded();
        ApplySlideTransform(scale, offsetX, offsetY);
        if (_toolbox != null)
            _toolbox.UndoManager.PushSlideTransform(Slide.Id, scale, offsetX, offsetY);
    }

    /// <summary>
    /// Maps every element and stroke through p' = p × scale + offset in canvas pixels. Any
    /// in-flight gesture, selection, arrangement and glow strokes are cleared first so none of them
    /// hold stale geometry.
    /// </summary>
    private void ApplySlideTransform(double scale, double offsetX, double offsetY)
    {
        if (Slide == null) return;

        CancelInFlightPointerInteraction();
        _toolbox?.Select.ClearSelection();
        ClearArrangedElement();
        ClearGlowStrokes();

        // Sizes and text metrics change only when the scale really differs from 1. A pure offset
        // leaves them untouched.
        var hadScale = Math.Abs(scale - 1.0) > 1e-12;
        foreach (var el in Slide.Elements)
        {
            // Example: X 0.5 on a slide 1000 px wide, scale 0.5, offset 100 → (500 × 0.5 + 100) /
            // 1000 = 0.35.
            el.X = (el.X * SlideWidth * scale + offsetX) / SlideWidth;
            el.Y = (el.Y * SlideHeight * scale + offsetY) / SlideHeight;
            if (hadScale)
            {
                // Width and height are fractions, so they scale by the same factor as pixels.
                el.Width *= scale;
                el.Height *= scale;
                if (el.FontSize is double fs) el.FontSize = fs * scale;
                if (el.LineSpacing is double ls) el.LineSpacing = ls * scale;
                if (el.StrokeThickness is double st) el.StrokeThickness = st * scale;
            }
        }

        if (AnnotationInkCanvas.Strokes.Count > 0)
        {
            var m = Matrix.Identity;
            // Matrix.Translate appends after Scale, so strokes get the same scale-then-offset
            // mapping as the elements.
            m.Scale(scale, scale);
            m.Translate(offsetX, offsetY);
            foreach (var stroke in AnnotationInkCanvas.Strokes)
                stroke.Transform(m, hadScale);

            SyncStrokesToModel(AnnotationInkCanvas.Strokes);
        }

        UpdateSelectionVisualOverlay();
        ArrangeEdited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Records each element's original geometry and text metrics, plus the ids of the existing
    /// annotations, once per slide. The ContentLayoutModified flag prevents later moves from
    /// overwriting the first snapshot.
    /// </summary>
    private void CaptureOriginalLayoutIfNeeded()
    {
        if (Slide == null || Slide.ContentLayoutModified) return;
        foreach (var el in Slide.Elements)
        {
            el.OriginalX = el.X;
            el.OriginalY = el.Y;
            el.OriginalWidth = el.Width;
            el.OriginalHeight = el.Height;
            el.OriginalFontSize = el.FontSize;
            el.OriginalLineSpacing = el.LineSpacing;
            el.OriginalStrokeThickness = el.StrokeThickness;
        }
        Slide.PreMoveAnnotationIds = Slide.Annotations.Select(a => a.Id).ToList();
        Slide.ContentLayoutModified = true;
    }
}
