/*
 * Keeps the ink canvas strokes and the slide's annotation models in step, applies undo and redo
 * entries, resets editor state when the slide changes, and routes mouse input to the active tool
 * and the drag helpers. A finished stroke goes through StrokeCollected, which applies
 * tool-specific pressure synthesis, turns it into a model, tags the ink stroke with the model id
 * and records an undo entry. Undo and Redo fetch an entry for the current slide and hand it to
 * ApplyUndoEntry, which works through RemoveModels and RestoreStrokeAtOriginalPosition. Those
 * helpers find strokes by their id tag and insert at matching indices, so they rely on
 * Slide.Annotations and AnnotationInkCanvas.Strokes holding the same strokes in the same order, as
 * LoadAnnotations builds them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Annotation;
using App.Core.Models;

namespace App.UI.Views;

public partial class SlideCanvas
{
    /// <summary>
    /// Writes the current geometry of each given ink stroke back into its model. A stroke with no
    /// id tag, or whose id has no model on the slide, is skipped.
    /// </summary>
    private void SyncStrokesToModel(IReadOnlyList<Stroke> strokes)
    {
        // This runs before the Slide check, so it happens even when there is no slide to write to.
        ResyncAllStrokeTags();
        if (Slide == null)
        {
            return;
        }

        foreach (Stroke? strokeItem in strokes)
        {
            Guid? strokeId = AnnotationStrokeConverter.GetStrokeId(strokeItem);
            // If two models share an id, only the first one is updated.
            AnnotationStroke? model = strokeId == null ? null : Slide.Annotations.FirstOrDefault(a => a.Id == strokeId);
            if (model != null)
            {
                // Points are stored divided by SlideWidth and SlideHeight.
                // For example, with a slide of 2000 by 1000, the canvas point (500, 250) is stored
                // as (0.25, 0.25), and a width of 10 becomes a thickness of 0.01.
                model.Points = strokeItem.StylusPoints.Select(p => new NormalizedPoint(
                    p.X / SlideWidth,
                    p.Y / SlideHeight,
                    p.PressureFactor)).ToList();
                // Thickness is divided by the slide height only, so for a fixed width it follows
                // height changes and not width changes.
                model.Thickness = strokeItem.DrawingAttributes.Width / SlideHeight;
            }
        }
    }

    /// <summary>
    /// A missing slide or toolbox makes this a no-op. A null entry from the manager is ignored by
    /// ApplyUndoEntry.
    /// </summary>
    public void Undo()
    {
        if (Slide == null || _toolbox == null)
        {
            return;
        }

        ApplyUndoEntry(_toolbox.UndoManager.Undo(Slide.Id));
    }

    /// <summary>
    /// ApplyUndoEntry does not invert anything. It performs entry.Kind as given, so the direction
    /// depends only on the kind the manager returns.
    /// </summary>
    public void Redo()
    {
        if (Slide == null || _toolbox == null)
        {
            return;
        }

        ApplyUndoEntry(_toolbox.UndoManager.Redo(Slide.Id));
    }

    /// <summary>
    /// Performs one recorded action on the slide. Kinds with no case here do nothing. Null
    /// Fragments, ElementGeometry or Elements lists are treated as empty.
    /// </summary>
    private void ApplyUndoEntry(UndoEntry? entry)
    {
        if (entry == null || Slide == null)
        {
            return;
        }

        switch (entry.Kind)
        {
            // Each stroke goes back to the slot its CreatedUtc gives it, not to the end of the
            // list.
            case UndoKind.Add:
                foreach (AnnotationStroke model in entry.Strokes)
                {
                    RestoreStrokeAtOriginalPosition(model);
                }

                break;
            case UndoKind.Erase:
                RemoveModels(entry.Strokes);
                break;
            // Applying a partial erase removes the whole strokes and inserts the fragments in their
            // place. UndoPartialErase below does the reverse. A null fragment list counts as empty.
            case UndoKind.PartialErase:
                RemoveModels(entry.Strokes);
                foreach (AnnotationStroke fragment in entry.Fragments ?? Array.Empty<AnnotationStroke>())
                {
                    RestoreStrokeAtOriginalPosition(fragment);
                }

                break;
            case UndoKind.UndoPartialErase:
                RemoveModels(entry.Fragments ?? Array.Empty<AnnotationStroke>());
                foreach (AnnotationStroke model in entry.Strokes)
                {
                    RestoreStrokeAtOriginalPosition(model);
                }

                break;
            case UndoKind.SlideTransform:
                ApplySlideTransform(entry.Scale, entry.OffsetX, entry.OffsetY);
                break;
            // Element geometry is reset from the original snapshot, and the strokes chosen by
            // GetStrokesToClearOnRestore are removed.
            case UndoKind.RestoreOriginal:
                ApplyOriginalSnapshotToElements();
                RemoveModels(GetStrokesToClearOnRestore());
                break;
            // Puts back each element's geometry as recorded in the entry, skipping elements no
            // longer on the slide, and then restores the strokes that the restore removed.
            case UndoKind.UndoRestoreOriginal:
                foreach (ElementGeometrySnapshot geometry in entry.ElementGeometry ?? Array.Empty<ElementGeometrySnapshot>())
                {
                    SlideElement? target = Slide.Elements.FirstOrDefault(e => e.Id == geometry.ElementId);
                    if (target != null)
                    {
                        target.X = geometry.X;
                        target.Y = geometry.Y;
                        target.Width = geometry.Width;
                        target.Height = geometry.Height;
                        target.FontSize = geometry.FontSize;
                        target.LineSpacing = geometry.LineSpacing;
                        target.StrokeThickness = geometry.StrokeThickness;
                    }
                }

                foreach (AnnotationStroke model in entry.Strokes)
                {
                    RestoreStrokeAtOriginalPosition(model);
                }

                break;
            // Elements whose Id is already present are skipped, so applying the same entry twice
            // adds no duplicates.
            case UndoKind.InsertElement:
                foreach (SlideElement element in entry.Elements ?? Array.Empty<SlideElement>())
                {
                    if (!Slide.Elements.Any(e => e.Id == element.Id))
                    {
                        Slide.Elements.Add(element);
                    }
                }

                break;
            // Elements are matched by Id rather than by reference. The arranged element is cleared
            // afterwards so it cannot point at a removed element.
            case UndoKind.RemoveElement:
                foreach (SlideElement element in entry.Elements ?? Array.Empty<SlideElement>())
                {
                    SlideElement? target = Slide.Elements.FirstOrDefault(e => e.Id == element.Id);
                    if (target != null)
                    {
                        Slide.Elements.Remove(target);
                    }
                }

                ClearArrangedElement();
                break;
        }
    }

    /// <summary>
    /// Removes each model together with its ink stroke, matched by the stroke's id tag. A model
    /// with no matching ink stroke stays in Slide.Annotations.
    /// </summary>
    private void RemoveModels(IReadOnlyList<AnnotationStroke> models)
    {
        if (Slide == null || models.Count == 0)
        {
            return;
        }

        ResyncAllStrokeTags();
        var removedStrokes = new List<Stroke>();
        foreach (AnnotationStroke? model in models)
        {
            Stroke? stroke = AnnotationInkCanvas.Strokes.FirstOrDefault(s =>
                AnnotationStrokeConverter.GetStrokeId(s) == model.Id);
            if (stroke != null)
            {
                AnnotationInkCanvas.Strokes.Remove(stroke);
                Slide.Annotations.Remove(model);
                removedStrokes.Add(stroke);
            }
        }

        // Removed strokes are dropped from the selection in a single call after the loop.
        _toolbox?.Select.RemoveFromSelection(removedStrokes);
    }

    /// <summary>
    /// Inserts the model and a rebuilt ink stroke at the same index, so both lists stay ordered by
    /// creation time.
    /// </summary>
    private void RestoreStrokeAtOriginalPosition(AnnotationStroke model)
    {
        if (Slide == null)
        {
            return;
        }

        // For example, with annotations created at t1, t3 and t5, restoring one from t4 counts 2
        // and inserts it between t3 and t5. A tie goes after the existing equal entries. No check
        // is made for an id that is already present.
        int insertIndex = Slide.Annotations.Count(a => a.CreatedUtc <= model.CreatedUtc);
        Slide.Annotations.Insert(insertIndex, model);
        AnnotationInkCanvas.Strokes.Insert(insertIndex, AnnotationStrokeConverter.ToStroke(model));
    }

    /// <summary>
    /// The solo selection survives only when the new selected element is that same object. The
    /// selection bounds are recomputed in every case.
    /// </summary>
    private static void OnSelectedElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SlideCanvas canvas)
        {
            if (!ReferenceEquals(canvas._soloSelected, e.NewValue))
            {
                canvas._soloSelected = null;
            }

            canvas.UpdateSelectionBounds();
        }
    }

    /// <summary>
    /// Any change of Slide, including to null, reloads strokes and resets in-progress interaction.
    /// </summary>
    private static void OnSlideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SlideCanvas canvas)
        {
            canvas.LoadAnnotations();
        }
    }

    /// <summary>
    /// Rebuilds the ink layer from the slide and discards selection, arrange state, pointer and
    /// drag interactions, tracked touches and glow strokes.
    /// </summary>
    private void LoadAnnotations()
    {
        RawHidDigitizerMonitor.InvalidateSample();

        string diagPath = "wet_ink_diagnostic.log";
        DiagnosticLogBuffer.Append(diagPath, $"CANVAS: LoadAnnotations slideId={Slide?.Id} canvas={GetHashCode():X} ink={AnnotationInkCanvas.GetHashCode():X}");

        // Passing null to BeginAnimation removes running animations. Without this, an animated
        // value would override the local values set below.
        if (RestorePersistedZoom)
        {
            ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            ZoomTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            ZoomTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            // Without a slide the view falls back to a scale of 1 and no pan.
            ZoomScale.ScaleX = Slide?.ZoomScale ?? 1.0;
            ZoomScale.ScaleY = Slide?.ZoomScale ?? 1.0;
            ZoomTranslate.X = Slide?.ZoomPanX ?? 0.0;
            ZoomTranslate.Y = Slide?.ZoomPanY ?? 0.0;
        }

        // The strokes are built in annotation order, which makes index i on the canvas match index
        // i in Slide.Annotations.
        AnnotationInkCanvas.Strokes = Slide == null
            ? new StrokeCollection()
            : new StrokeCollection(Slide.Annotations.Select(AnnotationStrokeConverter.ToStroke));
        _toolbox?.Select.ClearSelection();
        _arrangedElement = null;
        _arrangeDrag = ArrangeDragMode.None;
        _soloSelected = null;
        HideSelectionVisualOverlay();
        CancelInFlightPointerInteraction();
        CancelInFlightEditorDrag();
        _activeTouches.Clear();
        ClearGlowStrokes();
    }

    /// <summary>
    /// Resets three independent gestures: element move, element resize and marquee selection. Each
    /// is reset only if it is active, and mouse capture is released where that gesture took it.
    /// </summary>
    private void CancelInFlightEditorDrag()
    {
        if (_isMoving)
        {
            _moveTarget?.ReleaseMouseCapture();
            _isMoving = false;
            _moveTarget = null;
            _moveStartMouse = null;
            _moveMembers = new List<SlideElement>();
            _moveStartPositions.Clear();
            _moveUndoStartRects.Clear();
            _moveThresholdCrossed = false;
            _moveFromMultiSet = false;
            HideSnapGuides();
        }

        if (_resizeMembers.Count > 0)
        {
            _resizeMembers = new List<SlideElement>();
            _resizeStartRects.Clear();
            _resizeFromMultiSet = false;
        }

        if (_isMarqueeSelecting)
        {
            RootGrid.ReleaseMouseCapture();
            _isMarqueeSelecting = false;
            _marqueeTapTarget = null;
            _marqueeFromLocked = false;
            EditorMarquee.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The visual removes itself from both the layer and _glowStrokes when its Expired event fires.
    /// </summary>
    private void AddGlowStroke(Stroke stroke)
    {
        GlowStrokeVisual visual = new GlowStrokeVisual(stroke);
        visual.Expired += (_, _) =>
        {
            GlowLayer.Children.Remove(visual);
            _glowStrokes.Remove(visual);
        };
        _glowStrokes.Add(visual);
        GlowLayer.Children.Add(visual);
    }

    /// <summary>
    /// A copy is iterated, so an Expired handler that removes entries from _glowStrokes during
    /// Dismiss cannot disturb the loop.
    /// </summary>
    private void ClearGlowStrokes()
    {
        foreach (GlowStrokeVisual visual in _glowStrokes.ToList())
        {
            visual.Dismiss();
        }
    }

    /// <summary>
    /// Turns a finished ink stroke into a saved annotation. Empty strokes, suppressed strokes and
    /// glow-mode highlighter strokes are taken off the canvas instead. When Slide is null the
    /// stroke stays on the canvas with no model and no undo entry.
    /// </summary>
    private void AnnotationInkCanvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
    {
        if (e.Stroke.StylusPoints.Count == 0)
        {
            AnnotationInkCanvas.Strokes.Remove(e.Stroke);
            return;
        }

        StylusPoint firstPoint = e.Stroke.StylusPoints[0];
        StylusPoint lastPoint = e.Stroke.StylusPoints[e.Stroke.StylusPoints.Count - 1];
        double maxSegment = 0;
        int maxSegmentIndex = -1;
        // The longest segment is used only for the diagnostic log. For example, the points (0,0),
        // (3,4), (3,5) give segments of 5 and 1, so maxSegment is 5 at index 1. On a tie the
        // earlier index is kept because the comparison is strict.
        for (int j = 1; j < e.Stroke.StylusPoints.Count; j++)
        {
            double segDx = e.Stroke.StylusPoints[j].X - e.Stroke.StylusPoints[j - 1].X;
            double segDy = e.Stroke.StylusPoints[j].Y - e.Stroke.StylusPoints[j - 1].Y;
            double seg = Math.Sqrt((segDx * segDx) + (segDy * segDy));
            if (seg > maxSegment)
            {
                maxSegment = seg;
                maxSegmentIndex = j;
            }
        }

        LogZoomDiagnostic($"StrokeCollected pointCount={e.Stroke.StylusPoints.Count} ActiveTool={_toolbox?.ActiveTool?.GetType().Name ?? "null"} " +
            $"manipulatorCountAtStrokeTime={_lastManipulationManipulatorCount?.ToString() ?? "null"} " +
            $"first=({firstPoint.X:F0},{firstPoint.Y:F0}) last=({lastPoint.X:F0},{lastPoint.Y:F0}) " +
            $"span={Math.Sqrt(Math.Pow(lastPoint.X - firstPoint.X, 2) + Math.Pow(lastPoint.Y - firstPoint.Y, 2)):F0}px " +
            $"maxSegment={maxSegment:F0}px@{maxSegmentIndex}");

        if (Slide == null)
        {
            return;
        }

        // Each pending suppression discards exactly one collected stroke, so N suppressions drop
        // the next N strokes.
        if (_pendingSuppressedStrokes > 0)
        {
            _pendingSuppressedStrokes--;
            LogSuppressedStrokeDiscarded();
            AnnotationInkCanvas.Strokes.Remove(e.Stroke);
            return;
        }

        // A glow stroke leaves the ink layer and is neither saved to the slide nor recorded for
        // undo.
        if (_toolbox != null && ReferenceEquals(_toolbox.ActiveTool, _toolbox.Highlighter) && _toolbox.Highlighter.GlowMode)
        {
            AnnotationInkCanvas.Strokes.Remove(e.Stroke);
            AddGlowStroke(e.Stroke);
            return;
        }

        // Synthesis runs before ToModel, so the model stores the synthesized points and not the
        // raw input.
        ApplyPenStyleSynthesis(e.Stroke);
        AnnotationStroke model = AnnotationStrokeConverter.ToModel(e.Stroke, Slide.Id, SessionPartId);
        // This tag is what RemoveModels and SyncStrokesToModel later use to find the ink stroke
        // for a model.
        AnnotationStrokeConverter.TagStrokeId(e.Stroke, model.Id);
        AnnotationStrokeConverter.SetLocked(e.Stroke, model.IsLocked);
        Slide.Annotations.Add(model);
        _toolbox?.UndoManager.PushAdd(Slide.Id, model);
    }

    /// <summary>
    /// Dispatches on the tool's runtime type. Any other tool, or no toolbox, leaves the stroke
    /// unchanged.
    /// </summary>
    private void ApplyPenStyleSynthesis(Stroke stroke)
    {
        switch (_toolbox?.ActiveTool)
        {
            case PenTool:
                ApplyPenSynthesis(stroke);
                break;
            case BrushPenTool:
                ApplyBrushSynthesis(stroke);
                break;
            case SmallTipTool:
                ApplySmallTipSynthesis(stroke);
                break;
        }
    }

    /// <summary>
    /// Keeps every position and replaces each pressure with half its width factor. For example, a
    /// width factor of 1.2 becomes a pressure of 0.6. The original point description is kept.
    /// </summary>
    private static void ApplyPenSynthesis(Stroke stroke)
    {
        StylusPointCollection points = stroke.StylusPoints;
        if (points.Count < 1)
        {
            return;
        }

        StylusPointCollection synthesized = new StylusPointCollection(points.Description);
        foreach (StylusPoint pt in points)
        {
            StylusPoint p = pt;
            float widthFactor = BrushDynamics.PenPressureToWidthFactor(p.PressureFactor);
            p.PressureFactor = widthFactor * 0.5f;
            synthesized.Add(p);
        }

        stroke.StylusPoints = synthesized;
    }

    /// <summary>
    /// Smooths positions with a three-point moving average, keeps the raw pressures, and lets
    /// BrushDynamics build the final points. Their number comes from outX and may differ from the
    /// input count.
    /// </summary>
    private static void ApplyBrushSynthesis(Stroke stroke)
    {
        StylusPointCollection points = stroke.StylusPoints;
        if (points.Count < 1)
        {
            return;
        }

        (double x, double y)[] smoothed = SmoothStrokeGeometry(points, 1);
        var xs = new double[points.Count];
        var ys = new double[points.Count];
        var pressures = new float[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            xs[i] = smoothed[i].x;
            ys[i] = smoothed[i].y;
            pressures[i] = points[i].PressureFactor;
        }

        (double[] outX, double[] outY, float[] widths) = BrushDynamics.BuildBrushStroke(xs, ys, pressures);
        BrushSpeedDiagnosticLog.Log(xs, ys, widths);
        var synthesized = new StylusPointCollection();
        for (int i = 0; i < outX.Length; i++)
        {
            // These points use the default description of a new collection, and each pressure is
            // half the computed width.
            synthesized.Add(new StylusPoint(outX[i], outY[i], widths[i] * 0.5f));
        }

        stroke.StylusPoints = synthesized;
    }

    /// <summary>
    /// The width factors depend only on the point count and the index, so the recorded pen pressure
    /// is discarded.
    /// </summary>
    private static void ApplySmallTipSynthesis(Stroke stroke)
    {
        StylusPointCollection points = stroke.StylusPoints;
        if (points.Count < 1)
        {
            return;
        }

        float[] widthFactors = BrushDynamics.ComputeSmallTipWidthFactors(points.Count);
        StylusPointCollection synthesized = new StylusPointCollection(points.Description);
        for (int i = 0; i < points.Count; i++)
        {
            StylusPoint pt = points[i];
            pt.PressureFactor = widthFactors[i] * 0.5f;
            synthesized.Add(pt);
        }

        stroke.StylusPoints = synthesized;
    }

    /// <summary>
    /// Averages each point with up to windowRadius neighbours on each side, and the window shrinks
    /// at the ends. For example, with radius 1 and xs of 0, 3, 9 the results are 1.5, 4 and 6.
    /// </summary>
    private static (double x, double y)[] SmoothStrokeGeometry(StylusPointCollection points, int windowRadius)
    {
        var smoothed = new (double x, double y)[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            int start = Math.Max(0, i - windowRadius);
            int end = Math.Min(points.Count - 1, i + windowRadius);
            double sumX = 0, sumY = 0;
            for (int j = start; j <= end; j++)
            {
                sumX += points[j].X;
                sumY += points[j].Y;
            }

            int count = (end - start) + 1;
            smoothed[i] = (sumX / count, sumY / count);
        }

        return smoothed;
    }

    /// <summary>
    /// The active tool sees the press first, then the arrange and content-move handlers. Mouse
    /// capture in Ink mode keeps the move and up events coming when the pointer leaves the canvas.
    /// </summary>
    private void AnnotationInkCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        LogInputPipelineState("MouseDown/before");
        Point position = e.GetPosition(AnnotationInkCanvas);
        _toolbox?.ActiveTool?.OnPointerDown(AnnotationInkCanvas, position);
        HandleArrangeAfterPointerDown(position);
        HandleContentMoveAfterPointerDown(position);
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.Ink)
        {
            AnnotationInkCanvas.CaptureMouse();
        }

        BeginBoxDragVisualForActiveTool(position);
        UpdateEraserCursorVisual(position);
        LogInputPipelineState("MouseDown/after");
    }

    private void AnnotationInkCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        Point position = e.GetPosition(AnnotationInkCanvas);
        _toolbox?.ActiveTool?.OnPointerMove(AnnotationInkCanvas, position);
        UpdateArrangeDrag(position);
        UpdateContentMoveDrag(position);
        UpdateBoxDragVisual(position);
        UpdateEraserCursorVisual(position);
    }

    /// <summary>
    /// Ends every drag kind in turn. In Ink mode, mouse, stylus and touch captures are all released
    /// to match the capture taken on press.
    /// </summary>
    private void AnnotationInkCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        LogInputPipelineState("MouseUp/before");
        _toolbox?.ActiveTool?.OnPointerUp(AnnotationInkCanvas, e.GetPosition(AnnotationInkCanvas));
        EndArrangeDrag();
        EndContentMoveDrag();
        HandleArrangeAfterPointerUp();
        EndBoxDragVisual();
        HideEraserCursorVisual();
        if (AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.Ink)
        {
            ReleaseAllInputCaptures();
        }

        LogInputPipelineState("MouseUp/after");
    }

    private void LogInputPipelineState(string label)
    {
        ToolbarFreezeDiagnosticLog.Log(
            $"{label} EditingMode={AnnotationInkCanvas.EditingMode} ActiveTool={_toolbox?.ActiveTool?.GetType().Name ?? "null"} " +
            $"IsMouseCaptured={AnnotationInkCanvas.IsMouseCaptured} IsStylusCaptured={AnnotationInkCanvas.IsStylusCaptured} " +
            $"TouchesCapturedCount={AnnotationInkCanvas.TouchesCaptured.Count()} FistTouches={_fistTouches.Count} " +
            $"IsHitTestVisible={AnnotationInkCanvas.IsHitTestVisible}");
    }

    /// <summary>
    /// TouchesCaptured is copied first because releasing a capture changes that collection.
    /// </summary>
    private void ReleaseAllInputCaptures()
    {
        if (AnnotationInkCanvas.IsMouseCaptured)
        {
            AnnotationInkCanvas.ReleaseMouseCapture();
        }

        if (AnnotationInkCanvas.IsStylusCaptured)
        {
            AnnotationInkCanvas.ReleaseStylusCapture();
        }

        foreach (TouchDevice touch in AnnotationInkCanvas.TouchesCaptured.ToList())
        {
            AnnotationInkCanvas.ReleaseTouchCapture(touch);
        }
    }
}
