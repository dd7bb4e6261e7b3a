/*
 * Routes stylus and touch input on the annotation ink canvas to the active toolbox tool, and
 * layers gestures over that path: a fist-sized contact erases, a second pen during a content move
 * starts a two-pen pinch, and a second finger cancels the running tool interaction. Each down,
 * move and up handler checks these modes first (fist, then pinch, then normal dispatch) and
 * returns early when one of them claims the event. Normal dispatch calls the tool, then the
 * arrange and content-move helpers, then the drag visuals: a rubber-band rectangle, a shape
 * polyline preview and a lasso polyline. These visuals are added to RootGrid on down, refreshed on
 * move and removed on up. When the canvas editing mode is None, the handlers capture the device
 * and mark events handled so the InkCanvas does no inking of its own. The file also flips pen-tip
 * inversion from raw HID classification and reports changes to the selection's lock state.
 */
using App.Annotation;
using App.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace App.UI.Views;

public partial class SlideCanvas : UserControl
{
    /// <summary>
    /// Tunnelling stylus-down handler. The order of checks matters: an active fist wins over
    /// everything, a second pen can turn a content move into a pinch, and a pinch swallows further
    /// pens before any tool sees them.
    /// </summary>
    private void AnnotationInkCanvas_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        var pos = e.GetPosition(AnnotationInkCanvas);
        LogStylusDiagnostic("Down", e, pos);
        LogInputPipelineState("StylusDown/before");

        // While a fist contact is down, a pen tip also erases at its own position, using the
        // diameter last computed from the fist contact.
        if (_fistTouches.Count > 0)
        {
            ShowEraserCursorAt(pos, _fistEraseDiameter);
            PerformFistErase(pos);
            e.Handled = true;
            return;
        }
        // Promotion only happens when a different stylus id touches down while the move is owned
        // by the first pen. The same pen coming down again falls through to normal dispatch.
        if (_contentMoveDragging && _contentMoveOwnerStylusId is { } moveStylusId &&
            e.StylusDevice.Id != moveStylusId)
        {
            // 컨텐츠 이동 중 두 번째 펜 → 양손 핀치로 승격.
            var moveLastPos = _contentMoveLastPos;
            // The last move position is read into a local before this cancel, so the pinch starts
            // from where the drag actually was, whatever the cancel does to the move state.
            CancelInFlightPointerInteraction();
            StartStylusPinch(moveStylusId, moveLastPos, e.StylusDevice.Id, pos);
            e.Handled = true;
            LogInputPipelineState($"StylusDown/pinchStarted device={e.StylusDevice.Id}");
            return;
        }
        if (_stylusPinchPrimaryId is not null)
        {
            // 핀치 중 들어오는 stylus DOWN → 삼킴 (소유자 재교체·Pen 도구 오입력 방지).
            e.Handled = true;
            return;
        }
        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
            $"StylusDown device={e.StylusDevice.Id} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
        // The tip classification is applied before OnPointerDown so the new stroke starts with the
        // correct inverted state rather than switching partway through.
        ApplyAutoDetectedTipIfApplicable();

        _toolbox?.ActiveTool?.OnPointerDown(AnnotationInkCanvas, pos);
        HandleArrangeAfterPointerDown(pos);
        HandleContentMoveAfterPointerDown(pos);
        if (_contentMoveDragging)
        {
            // The owner id is what lets the check above tell a second pen apart from the one that
            // is already dragging content.
            _contentMoveOwnerStylusId = e.StylusDevice.Id;
        }
        // In editing mode None the tools draw by themselves. Capturing the stylus keeps move and
        // up events on this canvas even when the pen leaves its bounds.
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.None)
        {
            AnnotationInkCanvas.CaptureStylus();
            BeginBoxDragVisualForActiveTool(pos);
            UpdateEraserCursorVisual(pos);
            e.Handled = true;
        }
        LogInputPipelineState("StylusDown/after");
    }

    /// <summary>
    /// Reads the latest raw digitizer classification and, when it differs from the active tool's
    /// inverted state, flips that state. With no signal the tool is left as it is. Only pen,
    /// brush-pen and small-tip tools react; any other active tool falls through the switch
    /// unchanged.
    /// </summary>
    private void ApplyAutoDetectedTipIfApplicable()
    {
        if (!RawHidDigitizerMonitor.TryGetLatestClassification(out bool isInverted))
        {
            DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
                $"ApplyAutoDetectedTipIfApplicable NO_SIGNAL activeTool={_toolbox?.ActiveTool?.GetType().Name} currentIsInvertedActive={(_toolbox?.ActiveTool as PenTool)?.IsInvertedActive ?? (_toolbox?.ActiveTool as BrushPenTool)?.IsInvertedActive ?? (_toolbox?.ActiveTool as SmallTipTool)?.IsInvertedActive ?? null} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
            return;
        }
        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
            $"ApplyAutoDetectedTipIfApplicable SIGNAL isInverted={isInverted} activeTool={_toolbox?.ActiveTool?.GetType().Name} " +
            $"currentIsInvertedActive={(_toolbox?.ActiveTool as PenTool)?.IsInvertedActive ?? (_toolbox?.ActiveTool as BrushPenTool)?.IsInvertedActive ?? (_toolbox?.ActiveTool as SmallTipTool)?.IsInvertedActive ?? null} tick={Environment.TickCount64} " +
            $"at={DateTime.UtcNow:HH:mm:ss.fff}");
        switch (_toolbox?.ActiveTool)
        {
            // The when-guards make repeated downs with the same tip a no-op, so Activate and the
            // event fire only on a real transition.
            case PenTool pen when pen.IsInvertedActive != isInverted:
                DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
                    $"ApplyAutoDetectedTipIfApplicable TRANSITION tool=PenTool {pen.IsInvertedActive}->{isInverted} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
                // The inverted color is locked before the flag flips on, so the inverted state has
                // a color ready when Activate re-applies the tool.
                if (isInverted) pen.LockInvertedColorIfUnset();
                pen.IsInvertedActive = isInverted;
                // Activate pushes the tool's new state onto the canvas so the very next stroke
                // uses it.
                pen.Activate(AnnotationInkCanvas);
                AutoDetectTipChanged?.Invoke(this, EventArgs.Empty);
                break;
            case BrushPenTool brush when brush.IsInvertedActive != isInverted:
                DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
                    $"ApplyAutoDetectedTipIfApplicable TRANSITION tool=BrushPenTool {brush.IsInvertedActive}->{isInverted} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
                if (isInverted) brush.LockInvertedColorIfUnset();
                brush.IsInvertedActive = isInverted;
                brush.Activate(AnnotationInkCanvas);
                AutoDetectTipChanged?.Invoke(this, EventArgs.Empty);
                break;
            case SmallTipTool small when small.IsInvertedActive != isInverted:
                DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
                    $"ApplyAutoDetectedTipIfApplicable TRANSITION tool=SmallTipTool {small.IsInvertedActive}->{isInverted} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
                if (isInverted) small.LockInvertedColorIfUnset();
                small.IsInvertedActive = isInverted;
                small.Activate(AnnotationInkCanvas);
                AutoDetectTipChanged?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// Tunnelling stylus-move handler. Fist and pinch modes take priority over normal tool
    /// dispatch, matching the down handler.
    /// </summary>
    private void AnnotationInkCanvas_PreviewStylusMove(object sender, StylusEventArgs e)
    {
        var pos = e.GetPosition(AnnotationInkCanvas);
        LogStylusDiagnostic("Move", e, pos);
        if (_fistTouches.Count > 0)
        {
            ShowEraserCursorAt(pos, _fistEraseDiameter);
            PerformFistErase(pos);
            e.Handled = true;
            return;
        }
        // A pinch is tracked only when both ids are set. Each pen's move updates its own position,
        // and then the pinch is recomputed from the two.
        if (_stylusPinchPrimaryId is { } pinchA && _stylusPinchSecondaryId is { } pinchB)
        {
            if (e.StylusDevice.Id == pinchA)
            {
                // The start position is taken from the first move, not from the down. For example,
                // if the primary pen goes down at (10,10) and first moves to (12,11), the pinch
                // measures from (12,11).
                if (!_stylusPinchPrimaryHasMoved) _stylusPinchPrimaryStartPos = pos;
                _stylusPinchPrimaryPos = pos;
                _stylusPinchPrimaryHasMoved = true;
            }
            else if (e.StylusDevice.Id == pinchB)
            {
                if (!_stylusPinchSecondaryHasMoved) _stylusPinchSecondaryStartPos = pos;
                _stylusPinchSecondaryPos = pos;
                _stylusPinchSecondaryHasMoved = true;
            }
            else
            {
                // A third stylus during a pinch is swallowed so it reaches neither the pinch nor
                // the tool.
                e.Handled = true;
                return;
            }
            UpdateStylusPinch();
            e.Handled = true;
            return;
        }
        _toolbox?.ActiveTool?.OnPointerMove(AnnotationInkCanvas, pos);
        UpdateArrangeDrag(pos);
        UpdateContentMoveDrag(pos);
        UpdateBoxDragVisual(pos);
        UpdateEraserCursorVisual(pos);
        // Moves are marked handled only when the tools draw for themselves. In ink modes the
        // InkCanvas still gets the event.
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.None)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Tunnelling stylus-up handler. It mirrors the down handler: the fist and pinch cases exit
    /// early, and otherwise the tool, the drags and the visuals are ended in turn.
    /// </summary>
    private void AnnotationInkCanvas_PreviewStylusUp(object sender, StylusEventArgs e)
    {
        LogStylusDiagnostic("Up", e, e.GetPosition(AnnotationInkCanvas));
        LogInputPipelineState("StylusUp/before");
        // A pen lifting during a fist erase only clears the drag visuals. The fist state stays
        // until the fist touches themselves lift.
        if (_fistTouches.Count > 0)
        {
            EndBoxDragVisual();
            e.Handled = true;
            return;
        }
        if (_stylusPinchPrimaryId is { } pinchA && _stylusPinchSecondaryId is { } pinchB)
        {
            // Lifting either pinch pen ends the whole pinch. An up from any other stylus is
            // swallowed without effect.
            if (e.StylusDevice.Id == pinchA || e.StylusDevice.Id == pinchB)
            {
                EndStylusPinch();
                e.Handled = true;
                LogInputPipelineState($"StylusUp/pinchEnded device={e.StylusDevice.Id}");
                return;
            }
            e.Handled = true;
            return;
        }
        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
            $"StylusUp device={e.StylusDevice.Id} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
        // The raw sample is invalidated at the end of each contact, before the tool and drag
        // teardown.
        RawHidDigitizerMonitor.InvalidateSample();
        // The tool gets its up first so it can commit the stroke or selection before the arrange
        // and content-move drags and the visuals are torn down.
        _toolbox?.ActiveTool?.OnPointerUp(AnnotationInkCanvas,
            e.GetPosition(AnnotationInkCanvas));
        EndArrangeDrag();
        EndContentMoveDrag();
        HandleArrangeAfterPointerUp();
        EndBoxDragVisual();
        HideEraserCursorVisual();
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.None)
        {
            // Capture is released only where it was taken, in editing mode None.
            ReleaseAllInputCaptures();
            e.Handled = true;
        }
        LogInputPipelineState("StylusUp/after");
    }

    /// <summary>
    /// Tunnelling touch-down handler. It is like the stylus path, but a fist check comes first and
    /// a second finger cancels tool input instead of starting a pinch.
    /// </summary>
    private void AnnotationInkCanvas_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        var pos = e.GetTouchPoint(AnnotationInkCanvas).Position;
        LogTouchDiagnostic("Down", e, pos);
        LogInputPipelineState($"TouchDown/before device={e.TouchDevice.Id}");

        // isLate is false here because the contact is new, so the InkCanvas cannot yet have
        // started a stroke from it.
        if (TryStartFist(e, pos, isLate: false))
        {
            e.Handled = true;
            return;
        }

        // Every non-fist finger is tracked so the count can tell single-finger tool input from a
        // multi-touch gesture.
        _activeTouches.Add(e.TouchDevice);

        // From the second finger on, the down returns without being marked handled, so the extra
        // finger never reaches the tool.
        if (_activeTouches.Count > 1)
        {
            // 첫 손가락(추적 중이던 도구 입력) 소유권 해제 — 잔류 캡처가 이후 입력을 삼키지 않게.
            CancelInFlightPointerInteraction();
            ReleaseTouchCapturesOnly();
            LogInputPipelineState($"TouchDown/multiTouchIgnored device={e.TouchDevice.Id}");
            return;
        }

        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
            $"TouchDown device={e.TouchDevice.Id} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
        ApplyAutoDetectedTipIfApplicable();

        _toolbox?.ActiveTool?.OnPointerDown(AnnotationInkCanvas, pos);
        HandleArrangeAfterPointerDown(pos);
        HandleContentMoveAfterPointerDown(pos);
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.None)
        {
            // Only this touch device is captured, so other fingers are not redirected to the
            // canvas.
            AnnotationInkCanvas.CaptureTouch(e.TouchDevice);
            BeginBoxDragVisualForActiveTool(pos);
            UpdateEraserCursorVisual(pos);
            e.Handled = true;
        }
        LogInputPipelineState($"TouchDown/after device={e.TouchDevice.Id}");
    }

    /// <summary>
    /// Tunnelling touch-move handler. A known fist contact erases, a contact that has only now
    /// become fist-sized is promoted, and moves during multi-touch are ignored.
    /// </summary>
    private void AnnotationInkCanvas_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        var pos = e.GetTouchPoint(AnnotationInkCanvas).Position;
        LogTouchDiagnostic("Move", e, pos);

        if (_fistTouches.Contains(e.TouchDevice))
        {
            // The diameter is recomputed on every move so the eraser grows and shrinks with the
            // contact area as the hand presses or lifts.
            _fistEraseDiameter = ComputeFistEraseDiameter(e.GetTouchPoint(null).Bounds);
            ShowEraserCursorAt(pos, _fistEraseDiameter);
            PerformFistErase(pos);
            e.Handled = true;
            return;
        }

        // This promotes a contact that began as a normal finger and spread to fist size
        // mid-gesture.
        if (TryStartFist(e, pos, isLate: true))
        {
            e.Handled = true;
            return;
        }

        // While more than one finger is down, moves pass through unhandled and the tool is not
        // driven.
        if (_activeTouches.Count > 1)
        {
            return;
        }

        _toolbox?.ActiveTool?.OnPointerMove(AnnotationInkCanvas, pos);
        UpdateArrangeDrag(pos);
        UpdateContentMoveDrag(pos);
        UpdateBoxDragVisual(pos);
        UpdateEraserCursorVisual(pos);
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.None)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Tunnelling touch-up handler. A fist finger lifting ends only its own part of the fist, while
    /// any other finger runs the normal end-of-contact teardown.
    /// </summary>
    private void AnnotationInkCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        LogTouchDiagnostic("Up", e, e.GetTouchPoint(AnnotationInkCanvas).Position);
        LogInputPipelineState($"TouchUp/before device={e.TouchDevice.Id}");

        // The device is removed from the active set first, whether it was a fist contact or not,
        // so the finger count stays correct either way.
        _activeTouches.Remove(e.TouchDevice);

        // Each fist finger is tracked on its own. Capture is released per device, and the full
        // reset waits until the last fist finger lifts.
        if (_fistTouches.Remove(e.TouchDevice))
        {
            if (AnnotationInkCanvas.TouchesCaptured.Contains(e.TouchDevice))
            {
                AnnotationInkCanvas.ReleaseTouchCapture(e.TouchDevice);
            }
            EndBoxDragVisual();
            if (_fistTouches.Count == 0)
            {
                ResetFistState();
            }
            e.Handled = true;
            return;
        }

        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
            $"TouchUp device={e.TouchDevice.Id} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
        RawHidDigitizerMonitor.InvalidateSample();
        _toolbox?.ActiveTool?.OnPointerUp(AnnotationInkCanvas,
            e.GetTouchPoint(AnnotationInkCanvas).Position);
        EndArrangeDrag();
        EndContentMoveDrag();
        HandleArrangeAfterPointerUp();
        EndBoxDragVisual();
        HideEraserCursorVisual();
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.None)
        {
            ReleaseAllInputCaptures();
            e.Handled = true;
        }
        LogInputPipelineState($"TouchUp/after device={e.TouchDevice.Id}");
    }

    /// <summary>
    /// Returns true when the contact has just become a fist. It then cancels the tool interaction,
    /// switches off inking, captures the touch and erases at once. It returns false for contacts
    /// that are already fists, so the move handler's own fist branch handles those.
    /// </summary>
    private bool TryStartFist(TouchEventArgs e, Point posInCanvas, bool isLate)
    {
        if (_fistTouches.Contains(e.TouchDevice))
        {
            return false;
        }
        var touchPoint = e.GetTouchPoint(null);
        if (!IsFistContact(touchPoint))
        {
            return false;
        }
        _fistTouches.Add(e.TouchDevice);
        CancelInFlightPointerInteraction();

        // In Ink mode the InkCanvas has been collecting a stroke from this contact before it
        // qualified as a fist, so the pending-suppression count goes up by one.
        if (isLate && AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.Ink)
        {
            _pendingSuppressedStrokes++;
        }

        // Editing mode None stops the InkCanvas from inking or erasing with the fist.
        // ResetFistState later calls the toolbox's Apply on the canvas.
        AnnotationInkCanvas.EditingMode = InkCanvasEditingMode.None;
        // The contact may already be captured from the normal touch-down path, so capture is taken
        // only when missing.
        if (!AnnotationInkCanvas.TouchesCaptured.Contains(e.TouchDevice))
        {
            AnnotationInkCanvas.CaptureTouch(e.TouchDevice);
        }

        _fistEraseDiameter = ComputeFistEraseDiameter(touchPoint.Bounds);
        ShowEraserCursorAt(posInCanvas, _fistEraseDiameter);
        PerformFistErase(posInCanvas);
        return true;
    }

    /// <summary>
    /// Clears all fist contacts, then hides the eraser cursor and releases captures. The toolbox's
    /// Apply is called on the canvas last, after the fist forced editing mode None.
    /// </summary>
    private void ResetFistState()
    {
        _fistTouches.Clear();
        HideEraserCursorVisual();
        ReleaseAllInputCaptures();
        _toolbox?.Apply(AnnotationInkCanvas);
    }

    /// <summary>
    /// Resets the fist state when fist contacts are still recorded but more than FistStaleTimeout
    /// has passed since the last recorded fist activity.
    /// </summary>
    private void HealStaleFistStateIfNeeded()
    {
        if (_fistTouches.Count == 0)
        {
            return;
        }
        if (DateTime.UtcNow - _lastFistActivityUtc > FistStaleTimeout)
        {
            ResetFistState();
        }
    }

    /// <summary>
    /// Uses the larger side of the contact bounds, scaled, with a minimum. For example, bounds of
    /// 40×60 give 60 × FistEraseSizeScale, and if that falls below MinFistEraseDiameterPx the
    /// minimum is used instead.
    /// </summary>
    private static double ComputeFistEraseDiameter(Rect contactBounds)
    {
        return Math.Max(MinFistEraseDiameterPx, Math.Max(contactBounds.Width, contactBounds.Height) * FistEraseSizeScale);
    }

    /// <summary>
    /// Picks at most one drag visual for the active tool. The area eraser and a marquee selection
    /// get a rectangle, the shape tool gets a polyline preview, and a dragging lasso gets its
    /// trace. The first matching case wins.
    /// </summary>
    private void BeginBoxDragVisualForActiveTool(Point pos)
    {
        if (_toolbox?.ActiveTool is AreaEraserTool)
        {
            BeginBoxDragVisual(pos, EraseBoxStroke, EraseBoxFill);
            return;
        }
        // Only a marquee drag draws a rubber-band box; dragging an existing selection does not.
        if (_toolbox?.ActiveTool is SelectTool select && select.IsDraggingMarquee)
        {
            BeginBoxDragVisual(pos, SelectBoxStroke, SelectBoxFill);
            return;
        }
        // Shape: live polyline preview of the shape being drawn.
        // Lasso: freehand dashed line that follows the trace.
        if (_toolbox?.ActiveTool is ShapeTool shape)
        {
            BeginShapePreview(pos, shape);
            return;
        }
        if (_toolbox?.ActiveTool is LassoSelectTool lasso && lasso.IsDragging)
        {
            BeginLassoVisual(lasso);
        }
    }

    /// <summary>
    /// Only one rectangle exists at a time, so a second begin keeps the first start point. Left/Top
    /// alignment makes the Margin act as the position, and the rectangle is not hit-test visible so
    /// it cannot intercept the input that drives it.
    /// </summary>
    private void BeginBoxDragVisual(Point start, Brush stroke, Brush fill)
    {
        if (_boxDragVisual is not null)
        {
            return;
        }
        _boxDragStart = start;
        _boxDragVisual = new Rectangle
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            StrokeThickness = 3,
            StrokeDashArray = [6, 3],
            Stroke = stroke,
            Fill = fill,
        };
        RootGrid.Children.Add(_boxDragVisual);
    }

    /// <summary>
    /// One call refreshes all three visuals, and each one returns early when it is not shown.
    /// </summary>
    private void UpdateBoxDragVisual(Point current)
    {
        UpdateShapePreview(current);
        UpdateLassoVisual();
        if (_boxDragVisual is null || _boxDragStart is null)
        {
            return;
        }
        var start = _boxDragStart.Value;
        // The Rect constructor normalises the corners, so dragging up-left works. For example,
        // start (100,100) and current (40,70) give Left 40, Top 70, Width 60 and Height 30.
        var rect = new Rect(start, current);
        _boxDragVisual.Width = rect.Width;
        _boxDragVisual.Height = rect.Height;
        _boxDragVisual.Margin = new Thickness(rect.Left, rect.Top, 0, 0);
    }

    /// <summary>
    /// Tears down all three visuals and clears their fields. With nothing shown it only resets
    /// state, so calling it from several up paths is harmless.
    /// </summary>
    private void EndBoxDragVisual()
    {
        if (_shapePreviewVisual is not null || _boxDragVisual is not null)
        {
            DiagnosticLogBuffer.Append("shape_preview_diagnostic.log",
                $"EndBoxDragVisual CLEANED shapePreview={_shapePreviewVisual is not null} boxDrag={_boxDragVisual is not null} activeTool={_toolbox?.ActiveTool?.GetType().Name}");
        }
        EndShapePreview();
        EndLassoVisual();
        if (_boxDragVisual is not null)
        {
            RootGrid.Children.Remove(_boxDragVisual);
        }
        _boxDragVisual = null;
        _boxDragStart = null;
    }

    /// <summary>
    /// The tool is stored with the preview so later moves keep building that tool's shape from the
    /// fixed start point.
    /// </summary>
    private void BeginShapePreview(Point start, ShapeTool tool)
    {
        if (_shapePreviewVisual is not null)
        {
            return;
        }
        _shapePreviewTool = tool;
        _shapePreviewStart = start;
        _shapePreviewVisual = new Polyline
        {
            IsHitTestVisible = false,
            Stroke = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(tool.Color)),
            StrokeThickness = tool.ThicknessPx,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Opacity = 0.75,
        };
        RootGrid.Children.Add(_shapePreviewVisual);
        DiagnosticLogBuffer.Append("shape_preview_diagnostic.log",
            $"BeginShapePreview start=({start.X:F1},{start.Y:F1}) shape={tool.CurrentShape}");
    }

    private void UpdateShapePreview(Point current)
    {
        if (_shapePreviewVisual is null || _shapePreviewTool is null)
        {
            return;
        }
        // Diagnostic: detect if preview became coupled with the wrong tool after a tip-button flip.
        if (!_loggedLeakedShapePreview && !ReferenceEquals(_toolbox?.ActiveTool, _shapePreviewTool))
        {
            _loggedLeakedShapePreview = true;
            DiagnosticLogBuffer.Append("shape_preview_diagnostic.log",
                $"LEAKED preview being driven by activeTool={_toolbox?.ActiveTool?.GetType().Name} " +
                $"(not the ShapeTool that started it) current=({current.X:F1},{current.Y:F1}) start=({_shapePreviewStart.X:F1},{_shapePreviewStart.Y:F1})");
        }
        // The whole point list is rebuilt from the start and current points on each move, not
        // appended to.
        _shapePreviewVisual.Points = new PointCollection(
            ShapeGeometryBuilder.Build(_shapePreviewTool.CurrentShape, _shapePreviewStart, current));
    }

    private void EndShapePreview()
    {
        if (_shapePreviewVisual is not null)
        {
            RootGrid.Children.Remove(_shapePreviewVisual);
        }
        _shapePreviewVisual = null;
        _shapePreviewTool = null;
        _loggedLeakedShapePreview = false;
    }

    /// <summary>
    /// The lasso line has no start point of its own. It just mirrors the tool's traced path.
    /// </summary>
    private void BeginLassoVisual(LassoSelectTool tool)
    {
        if (_lassoPreviewVisual is not null)
        {
            return;
        }
        _lassoPreviewTool = tool;
        _lassoPreviewVisual = new Polyline
        {
            IsHitTestVisible = false,
            Stroke = (Brush)FindResource("AccentBrush"),
            StrokeThickness = 2.5,
            StrokeDashArray = [6, 3],
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        RootGrid.Children.Add(_lassoPreviewVisual);
    }

    private void UpdateLassoVisual()
    {
        if (_lassoPreviewVisual is null || _lassoPreviewTool is null)
        {
            return;
        }
        // The tool's path points are copied into a new collection on each move so the polyline
        // shows the full trace so far.
        _lassoPreviewVisual.Points = new PointCollection(_lassoPreviewTool.PathPoints);
    }

    private void EndLassoVisual()
    {
        if (_lassoPreviewVisual is not null)
        {
            RootGrid.Children.Remove(_lassoPreviewVisual);
        }
        _lassoPreviewVisual = null;
        _lassoPreviewTool = null;
    }

    /// <summary>Whether the arranged element is locked, or all currently selected strokes are locked.</summary>
    public bool IsCurrentSelectionLocked =>
        (_arrangedElement?.IsLocked ?? false)
        || (_toolbox?.Select.SelectedStrokes is { Count: > 0 } strokes && strokes.All(AnnotationStrokeConverter.IsLocked));

    /// <summary>Notify when the locked state of the current selection changes (to keep move/lock button state in sync) .</summary>
    public event EventHandler? SelectionLockStateChanged;

    /// <summary>Raised when the detected pen tip changes the active tool's inverted state.</summary>
    public event EventHandler? AutoDetectTipChanged;

    /// <summary>
    /// Raises SelectionLockStateChanged only when the computed lock state differs from the last one
    /// reported, so repeated calls with no change stay silent.
    /// </summary>
    private void ReportSelectionLockState()
    {
        var current = IsCurrentSelectionLocked;
        if (current == _lastReportedSelectionLocked)
        {
            return;
        }
        _lastReportedSelectionLocked = current;
        SelectionLockStateChanged?.Invoke(this, EventArgs.Empty);
    }
}
