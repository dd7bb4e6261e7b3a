/*
 * Handles pointer-driven editing and presenter zoom for a slide canvas. While editing, a dragged
 * selection is nudged onto nearby snap lines, a background drag selects elements with a marquee,
 * and finished moves or resizes raise undo and arrange events. In presenter mode, Ctrl+wheel,
 * Ctrl+drag panning, double-click, the step methods, touch pinch and two-stylus pinch all go
 * through ApplyZoom or ResetZoom. Those update one shared scale and translate transform pair and
 * write the result back to the slide through PersistZoomToSlide. Both pinch paths share
 * _zoomScaleEma, which is zeroed at each gesture start before it smooths the per-frame scale
 * ratios.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using App.Annotation;
using App.Core.Models;
using App.Core.Services;
using App.Export;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfColor = System.Windows.Media.Color;
using WpfMouse = System.Windows.Input.Mouse;
using WpfCursors = System.Windows.Input.Cursors;

namespace App.UI.Views
{
    public partial class SlideCanvas : UserControl
    {
        // Adds a snap nudge per axis when an edge or center of the moved bounds
        // lies within 8px of a candidate line; holding Alt disables snapping.
        private void ApplyMoveSnap(ref double dxPx, ref double dyPx)
        {
            // With Alt held or no slide, the guides are hidden and both deltas are left untouched,
            // so the drag goes on unsnapped.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)
                || Slide == null)
            {
                HideSnapGuides();
                return;
            }

            // The probe is the start bounds shifted by the raw drag delta, which is where the
            // moved set would land before snapping. Its size is kept because a move does not
            // resize.
            var probe = new WpfRect(
                _moveStartBoundsPx.X + dxPx,
                _moveStartBoundsPx.Y + dyPx,
                _moveStartBoundsPx.Width,
                _moveStartBoundsPx.Height);

            // Each axis is matched on its own: left, center and right against the vertical lines
            // here, then top, middle and bottom against the horizontal lines.
            var (snapDx, snapXGuide) = FindBestSnap(
                new[] { probe.Left, probe.Left + probe.Width / 2, probe.Right },
                SnapCandidateLines(vertical: true));

            var (snapDy, snapYGuide) = FindBestSnap(
                new[] { probe.Top, probe.Top + probe.Height / 2, probe.Bottom },
                SnapCandidateLines(vertical: false));

            if (snapXGuide is double gx)
            {
                dxPx += snapDx;
                GuideVLine.X1 = GuideVLine.X2 = gx;
                GuideVLine.Visibility = Visibility.Visible;
            }
            else
            {
                GuideVLine.Visibility = Visibility.Collapsed;
            }

            if (snapYGuide is double gy)
            {
                dyPx += snapDy;
                GuideHLine.Y1 = GuideHLine.Y2 = gy;
                GuideHLine.Visibility = Visibility.Visible;
            }
            else
            {
                GuideHLine.Visibility = Visibility.Collapsed;
            }
        }

        // Smallest |candidate - ownLine| within 8px across every
        // own-side/candidate-side pair. Returns just that pair's delta, so the
        // two axes can snap independently.
        private static (double Delta, double? GuideLine) FindBestSnap(
            double[] ownLines, IEnumerable<double> candidates)
        {
            // best starts at MaxValue, so the first pair inside the threshold is taken. Because
            // the test is strict, a later pair at the same distance does not replace it, and slide
            // lines, which are yielded first, win ties.
            double best = double.MaxValue;
            double bestDelta = 0;
            double? bestLine = null;

            foreach (double candidate in candidates)
            {
                foreach (double own in ownLines)
                {
                    double delta = candidate - own;
                    if (Math.Abs(delta) <= SnapThresholdPx && Math.Abs(delta) < best)
                    {
                        best = Math.Abs(delta);
                        bestDelta = delta;
                        bestLine = candidate;
                    }
                }
            }

            // When nothing is in range, the result is (0, null), which ApplyMoveSnap reads as no
            // snap on that axis.
            return (bestDelta, bestLine);
        }

        // Candidate lines at the slide origin, center and outer margin plus
        // every element that isn't part of the current move - the moved
        // members are excluded so the probe can't snap to its own
        // pre-nudge, stationary bounds.
        private IEnumerable<double> SnapCandidateLines(bool vertical)
        {
            // These slide-level lines are yielded before any element lines, so on an equal
            // distance FindBestSnap keeps them.
            yield return 0;
            yield return vertical ? 960 : 540;
            yield return vertical ? SlideWidth : SlideHeight;

            if (Slide == null) yield break;

            foreach (var element in Slide.Elements)
            {
                if (_moveMembers.Contains(element)) continue;
                // Element lines come from the same rect that the marquee intersection test uses.
                var r = GetElementRotatedBoundsCanvasRect(element);
                if (vertical)
                {
                    yield return r.Left;
                    yield return r.Left + r.Width / 2;
                    yield return r.Right;
                }
                else
                {
                    yield return r.Top;
                    yield return r.Top + r.Height / 2;
                    yield return r.Bottom;
                }
            }
        }

        private void HideSnapGuides()
        {
            GuideVLine.Visibility = Visibility.Collapsed;
            GuideHLine.Visibility = Visibility.Collapsed;
        }

        private void RootGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A pan, a marquee and a move are checked in that order, and each returns, so a single
            // release ends only one gesture.
            if (_isPanning)
            {
                _isPanning = false;
                RootGrid.ReleaseMouseCapture();
                // The scale and translate reached by dragging are stored on the slide so the
                // panned view is kept.
                PersistZoomToSlide(ZoomScale.ScaleX, ZoomTranslate.X, ZoomTranslate.Y);
                return;
            }

            if (_isMarqueeSelecting)
            {
                _isMarqueeSelecting = false;
                RootGrid.ReleaseMouseCapture();
                EditorMarquee.Visibility = Visibility.Collapsed;
                // The inline text box is hidden before the selection changes.
                EndInlineEdit();

                // Rect(Point, Point) normalizes its corners, so a drag in any direction gives a
                // positive size. Example: a start at (50,50) and a release at (20,80) give x 20, y
                // 50, width 30 and height 30.
                var rect = new WpfRect(_marqueeStart, e.GetPosition(RootGrid));
                // A rect under the threshold in both dimensions counts as a click. It selects the
                // target chosen at press time, and a null target clears the selection.
                if (rect.Width < MarqueeTapThresholdPx && rect.Height < MarqueeTapThresholdPx)
                {
                    ClearMultiSelect();
                    SelectedElement = _marqueeTapTarget;
                    if (_marqueeFromLocked)
                    {
                        EditorStatus?.Invoke(this, _marqueeTapTarget != null
                            ? "Locked element ignored the click - selected the element underneath instead."
                            : "Locked element ignored the click - nothing selectable underneath.");
                    }
                    _marqueeTapTarget = null;
                    return;
                }

                // The tap target is cleared on both paths so a later gesture cannot reuse a stale
                // element.
                _marqueeTapTarget = null;
                ApplyMarqueeSelection(rect);
                return;
            }

            if (!_isMoving) return;

            _isMoving = false;
            // Move state is reset before the events are raised, so handlers see the gesture as
            // finished.
            _moveStartMouse = null;
            _moveTarget?.ReleaseMouseCapture();
            _moveTarget = null;
            HideSnapGuides();

            // Nothing is recorded for a press that never crossed the move threshold. Only moves
            // from a multi-select set raise an undo record here, while a single-element move
            // raises only ArrangeEdited.
            if (IsEditable && _moveThresholdCrossed)
            {
                if (_moveFromMultiSet)
                    RaiseArrangeUndoRecorded(_moveMembers.Select(m => (m, _moveUndoStartRects[m.Id])));
                ArrangeEdited?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // DragStarted leaves _resizeMembers empty for an empty or locked selection, which
            // makes completion a no-op.
            if (!IsEditable || _resizeMembers.Count == 0) return;
            if (_resizeFromMultiSet)
                RaiseArrangeUndoRecorded(_resizeMembers.Select(m => (m, _resizeStartRects[m.Id])));
            ArrangeEdited?.Invoke(this, EventArgs.Empty);
        }

        // Filters members whose rect didn't actually change (e.g. group members
        // clamped to zero nudge at a slide edge) so no-op gestures don't add a
        // hollow undo entry.
        private void RaiseArrangeUndoRecorded(IEnumerable<(SlideElement Element, WpfRect Before)> items)
        {
            // The comparison is exact, so any coordinate or size that differs at all counts as
            // changed.
            var changed = items
                .Where(i => i.Element.X != i.Before.X || i.Element.Y != i.Before.Y
                         || i.Element.Width != i.Before.Width || i.Element.Height != i.Before.Height)
                .ToList();
            if (changed.Count > 0)
                ArrangeUndoRecorded?.Invoke(this, new ArrangeUndoEventArgs(changed));
        }

        // Presenter-only zoom handling.

        private void RootGrid_PreviewMouseLeftButtonDown_Zoom(object sender, MouseButtonEventArgs e)
        {
            // Zoom input applies only in presenter mode, and editing gestures use the other
            // handlers.
            if (IsEditable) return;
            LogZoomDiagnostic($"MouseLeftButtonDown_Zoom clickCount={e.ClickCount} " +
                $"promotedFromStylus={e.StylusDevice != null} " +
                $"ctrl={Keyboard.Modifiers.HasFlag(ModifierKeys.Control)} " +
                $"ZoomScaleBefore={ZoomScale.ScaleX:F4}");
            // Pen input is owned by the annotation InkCanvas; promoted stylus
            // events are left unhandled here.
            if (e.StylusDevice != null) return;
            // A double-click resets the zoom without needing Ctrl, but only for mouse input, since
            // stylus-promoted events have already returned.
            if (e.ClickCount == 2)
            {
                ResetZoom();
                e.Handled = true;
                return;
            }
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            // Panning starts only when zoomed in, because at scale 1 or below the view is at
            // identity.
            if (ZoomScale.ScaleX <= 1.0) return;

            // Running translate animations are removed first. An active animation overrides the
            // local value, so the pan would read and write stale values otherwise. The animated
            // values are kept as the local values first, since removing an animation reverts to
            // the value set before it, the pan from before an animated zoom.
            ZoomTranslate.X = ZoomTranslate.X;
            ZoomTranslate.Y = ZoomTranslate.Y;
            ZoomTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            ZoomTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            // The pan start is captured after the animations are cleared, so offsets are measured
            // from the values actually on screen. Mouse capture keeps the release arriving at
            // RootGrid even outside its bounds.
            _isPanning = true;
            _panStartMouse = e.GetPosition(ViewboxRoot);
            _panStartTranslateX = ZoomTranslate.X;
            _panStartTranslateY = ZoomTranslate.Y;
            RootGrid.CaptureMouse();
            e.Handled = true;
        }

        private void RootGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (IsEditable || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;

            // One notch multiplies the scale by 1.1 or divides it by 1.1, so one notch in and one
            // notch out return to the same scale unless a clamp was hit.
            var factor = e.Delta > 0 ? 1.1 : 1.0 / 1.1;
            ApplyZoom(factor, e.GetPosition(RootGrid));
            e.Handled = true;
        }

        private void RootGrid_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Using RootGrid as the container puts the origin and translation in RootGrid
            // coordinates, the same space the wheel pivot uses.
            e.ManipulationContainer = RootGrid;
            // The count, discard run and smoothing are reset so a new gesture is not compared with
            // the previous one and starts with no carried-over zoom velocity.
            _lastManipulationManipulatorCount = null;
            _lastManipulationConsecutiveDiscards = 0;
            _zoomScaleEma = 0;
        }

        private void RootGrid_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (IsEditable) return;

            ManipulationDelta delta = e.DeltaManipulation;
            int manipulatorCount = e.Manipulators.Count();
            LogZoomDiagnostic(
                $"ManipulationDelta scale={delta.Scale.X:F4},{delta.Scale.Y:F4} " +
                $"translation=({delta.Translation.X:F1},{delta.Translation.Y:F1}) " +
                $"origin=({e.ManipulationOrigin.X:F1},{e.ManipulationOrigin.Y:F1}) " +
                $"manipulators={manipulatorCount} " +
                $"IsInertial={e.IsInertial} " +
                $"ZoomScaleBefore={ZoomScale.ScaleX:F4}");

            // The previous count is read before it is overwritten. A frame is treated as a count
            // change only when it differs from the frame just before it.
            int? lastCount = _lastManipulationManipulatorCount;
            _lastManipulationManipulatorCount = manipulatorCount;

            // Single-contact frames are discarded; zoom needs a two-finger pinch.
            if (manipulatorCount < 2)
            {
                e.Handled = true;
                // A single-contact frame ends any run of count-change discards, so the count
                // change when a second finger lands still gets the full 3-frame allowance.
                _lastManipulationConsecutiveDiscards = 0;
                return;
            }

            // A manipulator-count change mid-pinch yields a bogus delta; up to
            // 3 consecutive such frames are discarded.
            if (_lastManipulationConsecutiveDiscards < ManipulationSustainedFlickerThreshold && lastCount is int previousCount && previousCount != manipulatorCount)
            {
                e.Handled = true;
                _lastManipulationConsecutiveDiscards++;
                return;
            }

            // An accepted frame ends the discard run, so a later count change gets the full
            // allowance again.
            _lastManipulationConsecutiveDiscards = 0;

            // Ink drawing is turned off while two fingers are down so the pinch does not leave
            // strokes. The flag makes this happen once per gesture and tells ManipulationCompleted
            // to restore the toolbox settings.
            if (manipulatorCount >= 2 && !_isInkSuppressedForPinch
                && AnnotationInkCanvas.EditingMode == InkCanvasEditingMode.Ink)
            {
                _isInkSuppressedForPinch = true;
                AnnotationInkCanvas.EditingMode = InkCanvasEditingMode.None;
            }

            // A pinch cancels any pointer interaction still in flight.
            if (manipulatorCount >= 2)
            {
                CancelInFlightPointerInteraction();
            }

            // The per-frame scale ratio is clamped and smoothed before zooming.
            double rawFrameFactor = Math.Clamp(delta.Scale.X, MinManipulationScaleRatioPerFrame, MaxManipulationScaleRatioPerFrame) - 1.0;
            // This is an exponential moving average of the per-frame change. If the raw change
            // drops to 0, an average of 0.05 decays to 0.044 and then to about 0.039, so the zoom
            // eases out instead of stopping abruptly.
            _zoomScaleEma = ZoomScaleEmaAlpha * rawFrameFactor + 0.88 * _zoomScaleEma;
            // An average of 0 gives a factor of 1, which leaves the scale unchanged while the
            // extra translation below still pans.
            double frameFactor = 1.0 + _zoomScaleEma;

            // The frame's translation is passed as extra pan, so two fingers moving together
            // scroll the view as well as zoom it.
            ApplyZoom(frameFactor, e.ManipulationOrigin, delta.Translation);
            e.Handled = true;
        }

        private void RootGrid_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            _lastManipulationManipulatorCount = null;
            _lastManipulationConsecutiveDiscards = 0;

            // The ink mode is restored only when this gesture was the one that turned it off.
            if (_isInkSuppressedForPinch)
            {
                _isInkSuppressedForPinch = false;
                _toolbox?.Apply(AnnotationInkCanvas);
            }
        }

        // Starts tracking a two-stylus pinch; the baseline distance is set once
        // both contacts have moved.
        private void StartStylusPinch(int primaryId, WpfPoint primaryPos, int secondaryId, WpfPoint secondaryPos)
        {
            _stylusPinchPrimaryId = primaryId;
            _stylusPinchSecondaryId = secondaryId;
            _stylusPinchPrimaryPos = primaryPos;
            _stylusPinchSecondaryPos = secondaryPos;
            // The -1 start distance marks the baseline as not yet set. UpdateStylusPinch sets it
            // on the first frame in which both contacts have moved.
            _stylusPinchLastDistance = (secondaryPos - primaryPos).Length;
            _stylusPinchStartDistance = -1.0;
            _stylusPinchArmed = false;
            _stylusPinchArmCandidateFrames = 0;
            _stylusPinchPrimaryHasMoved = false;
            _stylusPinchSecondaryHasMoved = false;
            _stylusPinchLastMidpoint = new WpfPoint((primaryPos.X + secondaryPos.X) / 2.0, (primaryPos.Y + secondaryPos.Y) / 2.0);
            _zoomScaleEma = 0;
            LogZoomDiagnostic($"StylusPinch start id1={primaryId} pos1=({primaryPos.X:F0},{primaryPos.Y:F0}) " +
                $"id2={secondaryId} pos2=({secondaryPos.X:F0},{secondaryPos.Y:F0}) dist={_stylusPinchLastDistance:F1}");
        }

        private void UpdateStylusPinch()
        {
            var currentMidpoint = new WpfPoint((_stylusPinchPrimaryPos.X + _stylusPinchSecondaryPos.X) / 2.0, (_stylusPinchPrimaryPos.Y + _stylusPinchSecondaryPos.Y) / 2.0);
            var currentDistance = (_stylusPinchSecondaryPos - _stylusPinchPrimaryPos).Length;

            // The baseline waits until both contacts have moved.
            if (!_stylusPinchPrimaryHasMoved || !_stylusPinchSecondaryHasMoved)
            {
                _stylusPinchLastDistance = currentDistance;
                _stylusPinchLastMidpoint = currentMidpoint;
                return;
            }

            // The first frame with both contacts moving only records the baseline distance and
            // timestamp and applies no zoom.
            if (_stylusPinchStartDistance < 0)
            {
                _stylusPinchStartDistance = currentDistance;
                _stylusPinchBaselineTimestampMs = Environment.TickCount64;
                _stylusPinchLastDistance = currentDistance;
                _stylusPinchLastMidpoint = currentMidpoint;
                LogZoomDiagnostic($"StylusPinch baseline established dist={currentDistance:F1}");
                return;
            }

            // Contacts too close together are ignored.
            if (_stylusPinchLastDistance < MinStylusPinchDistancePx || currentDistance < MinStylusPinchDistancePx)
            {
                // This guard also protects the division at the frameScale step. A last distance of
                // 2px growing to 4px would otherwise read as a doubling in one frame.
                _stylusPinchArmCandidateFrames = 0;
                _stylusPinchLastDistance = currentDistance;
                _stylusPinchLastMidpoint = currentMidpoint;
                return;
            }

            // Arming needs both contacts moved at least 20px from their start,
            // and the distance changed past the arm threshold within the arm
            // window for 3 consecutive frames; otherwise the baseline restarts.
            if (!_stylusPinchArmed)
            {
                var primaryDisplacement = (_stylusPinchPrimaryPos - _stylusPinchPrimaryStartPos).Length;
                var secondaryDisplacement = (_stylusPinchSecondaryPos - _stylusPinchSecondaryStartPos).Length;
                if (primaryDisplacement < StylusPinchMinOwnMovementPx
                    || secondaryDisplacement < StylusPinchMinOwnMovementPx)
                {
                    _stylusPinchArmCandidateFrames = 0;
                    _stylusPinchLastDistance = currentDistance;
                    _stylusPinchLastMidpoint = currentMidpoint;
                    return;
                }

                // Once the arm window has elapsed, the baseline restarts at the current distance,
                // so a slow drift in separation never arms the pinch.
                if (Environment.TickCount64 - _stylusPinchBaselineTimestampMs > StylusPinchArmWindowMs)
                {
                    _stylusPinchStartDistance = currentDistance;
                    _stylusPinchBaselineTimestampMs = Environment.TickCount64;
                    _stylusPinchArmCandidateFrames = 0;
                    _stylusPinchLastDistance = currentDistance;
                    _stylusPinchLastMidpoint = currentMidpoint;
                    return;
                }

                // A change smaller than the arm threshold resets the candidate count, so
                // qualifying frames must be consecutive.
                if (Math.Abs(currentDistance - _stylusPinchStartDistance) < StylusPinchArmThresholdPx)
                {
                    _stylusPinchArmCandidateFrames = 0;
                    _stylusPinchLastDistance = currentDistance;
                    _stylusPinchLastMidpoint = currentMidpoint;
                    return;
                }

                _stylusPinchArmCandidateFrames++;
                if (_stylusPinchArmCandidateFrames < StylusPinchArmConsecutiveFramesNeeded)
                {
                    _stylusPinchLastDistance = currentDistance;
                    _stylusPinchLastMidpoint = currentMidpoint;
                    return;
                }

                // Once armed, the pinch stays armed until the next StartStylusPinch and skips
                // these checks. The frame that arms it also falls through and zooms.
                _stylusPinchArmed = true;
                LogZoomDiagnostic($"StylusPinch armed dist={currentDistance:F1} startDist={_stylusPinchStartDistance:F1}");
            }

            // The ratio is taken against the previous frame, not the baseline, so per-frame
            // factors compound. A distance going from 200 to 210 gives 1.05.
            var frameScale = currentDistance / _stylusPinchLastDistance;
            var rawTranslation = currentMidpoint - _stylusPinchLastMidpoint;
            // Per-frame translation is capped as a guard against implausible jumps.
            if (rawTranslation.Length > MaxStylusPinchTranslationPerFramePx)
                rawTranslation *= MaxStylusPinchTranslationPerFramePx / rawTranslation.Length;
            _stylusPinchLastDistance = currentDistance;
            _stylusPinchLastMidpoint = currentMidpoint;

            if (VerboseMoveLogging)
                LogZoomDiagnostic($"StylusPinchDelta rawRatio={frameScale:F4} " +
                    $"translation=({rawTranslation.X:F1},{rawTranslation.Y:F1}) " +
                    $"midpoint=({currentMidpoint.X:F0},{currentMidpoint.Y:F0}) " +
                    $"ZoomScaleBefore={ZoomScale.ScaleX:F4}");

            // The same clamp and moving average used for touch frames are applied here, so both
            // pinch paths zoom at the same rate.
            var rawFrameFactor = Math.Clamp(frameScale, MinManipulationScaleRatioPerFrame, MaxManipulationScaleRatioPerFrame) - 1.0;
            _zoomScaleEma = ZoomScaleEmaAlpha * rawFrameFactor + 0.88 * _zoomScaleEma;
            double emaFrameFactor = 1.0 + _zoomScaleEma;

            // Animation is off because a new frame replaces the target almost at once.
            ApplyZoom(emaFrameFactor, currentMidpoint, rawTranslation, animate: false);
        }

        private void EndStylusPinch()
        {
            // Ending is idempotent, and only the ids are cleared. The other pinch fields stay as
            // they are until the next StartStylusPinch sets them again.
            if (_stylusPinchPrimaryId is null) return;
            LogZoomDiagnostic("StylusPinch end");

            _stylusPinchPrimaryId = null;
            _stylusPinchSecondaryId = null;
        }

        private static void LogZoomDiagnostic(string message)
        {
            DiagnosticLogBuffer.Append(@"zoom_diagnostic.log", message);
        }

        private void ApplyZoom(double factor, System.Windows.Point localPivot, System.Windows.Vector? extraTranslation = null, bool animate = true)
        {
            if (VerboseMoveLogging)
            {
                // Frame 1 of the stack trace is the direct caller of ApplyZoom. The trace is built
                // only when verbose logging is on.
                var caller = new StackTrace().GetFrame(1)?.GetMethod();
                LogZoomDiagnostic($"ApplyZoom caller={caller?.DeclaringType?.Name}.{caller?.Name} factor={factor:F4} " +
                    $"pivot=({localPivot.X:F0},{localPivot.Y:F0}) extraTranslation={extraTranslation} " +
                    $"animate={animate} ZoomScaleBefore={ZoomScale.ScaleX:F4}");
            }

            var currentScale = ZoomScale.ScaleX;
            // The product is clamped to the zoom range before the identity test below.
            var newScale = Math.Clamp(currentScale * factor, MinZoom, MaxZoom);

            // At identity the zoom is reset directly, without animation.
            if (newScale <= 1.0)
            {
                // Because every result at or below 1 becomes identity, a scale under 1 is never
                // applied, whatever MinZoom is.
                ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ZoomTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                ZoomTranslate.BeginAnimation(TranslateTransform.YProperty, null);
                ZoomScale.ScaleX = 1.0;
                ZoomScale.ScaleY = 1.0;
                ZoomTranslate.X = 0;
                ZoomTranslate.Y = 0;
                PersistZoomToSlide(1.0, 0, 0);
                return;
            }

            // Shifting by pivot times (old scale minus new scale) keeps the pivot fixed for a
            // point mapped as p times scale plus translate. Example: scale 1 to 1.1 at pivot x 100
            // gives a translate of -10, and 100 times 1.1 minus 10 is still 100.
            var newTranslateX = ZoomTranslate.X + localPivot.X * (currentScale - newScale) + (extraTranslation?.X ?? 0);
            var newTranslateY = ZoomTranslate.Y + localPivot.Y * (currentScale - newScale) + (extraTranslation?.Y ?? 0);

            if (animate)
            {
                // Animations leave the local property values unchanged. This is why the pan start
                // first copies the animated values into the local ones.
                ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(newScale, ZoomAnimationDuration));
                ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(newScale, ZoomAnimationDuration));

                ZoomTranslate.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(newTranslateX, ZoomAnimationDuration));
                ZoomTranslate.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(newTranslateY, ZoomAnimationDuration));
            }
            else
            {
                // Animations are removed first so the local values written next are the ones
                // shown.
                ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ZoomTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                ZoomTranslate.BeginAnimation(TranslateTransform.YProperty, null);

                ZoomScale.ScaleX = newScale;
                ZoomScale.ScaleY = newScale;
                ZoomTranslate.X = newTranslateX;
                ZoomTranslate.Y = newTranslateY;
            }

            // The target values are persisted even while an animation is still running toward
            // them.
            PersistZoomToSlide(newScale, newTranslateX, newTranslateY);
        }

        private void ResetZoom()
        {
            LogZoomDiagnostic($"ResetZoom called, ZoomScaleBefore={ZoomScale.ScaleX:F4}");
            ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            ZoomTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            ZoomTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            ZoomScale.ScaleX = 1.0;
            ZoomScale.ScaleY = 1.0;
            ZoomTranslate.X = 0;
            ZoomTranslate.Y = 0;
            PersistZoomToSlide(1.0, 0, 0);
        }

        // Stores the zoom on the slide when persisted zoom is enabled.
        private void PersistZoomToSlide(double scale, double panX, double panY)
        {
            // Nothing is written unless persisted zoom is enabled and a slide is present.
            if (!RestorePersistedZoom || Slide == null) return;
            Slide.ZoomScale = scale;
            Slide.ZoomPanX = panX;
            Slide.ZoomPanY = panY;
        }

        /// <summary>
        /// 1.25 and 0.8 are reciprocals, so a step in followed by a step out returns to the same
        /// scale unless a clamp was hit.
        /// </summary>
        public void StepZoomIn() => StepZoom(1.25);
        public void StepZoomOut() => StepZoom(0.8);

        // Resets the presenter zoom; ignored while editing.
        public void ResetZoomView()
        {
            if (!IsEditable) ResetZoom();
        }

        private void StepZoom(double factor)
        {
            if (IsEditable) return;
            // Stepping pivots on the fixed point (960,540).
            ApplyZoom(factor, new WpfPoint(960, 540));
        }

        // Uniform viewbox scale, used to convert a raw mouse delta in this
        // control's own DIPs back into slide units.
        private double GetViewboxScale()
        {
            // Before layout, the actual size is 0 and the scale is 1. Example: a 960 by 540
            // viewbox showing a 1920 by 1080 slide gives 0.5.
            if (ViewboxRoot.ActualWidth <= 0 || ViewboxRoot.ActualHeight <= 0) return 1.0;
            return Math.Min(ViewboxRoot.ActualWidth / SlideWidth, ViewboxRoot.ActualHeight / SlideHeight);
        }

        private void Background_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsEditable) return;
            _isMarqueeSelecting = true;
            // The tap target is null and the locked flag is false here, so a plain click on the
            // background clears the selection on release.
            _marqueeStart = e.GetPosition(RootGrid);
            _marqueeTapTarget = null;
            _marqueeFromLocked = false;
            RootGrid.CaptureMouse();
        }

        // Selects every unlocked element intersecting the rubber-band rect,
        // promoting group members to their full group; groups with a locked
        // member are skipped. A single resulting element becomes the ordinary
        // single SelectedElement rather than a one-item multi set.
        private void ApplyMarqueeSelection(WpfRect rect)
        {
            // The selection is cleared first, so an empty result leaves nothing selected.
            ClearMultiSelect();
            SelectedElement = null;

            if (Slide == null || MultiSelectedElements == null) return;

            // Example: for a group {a1, a2}, a rect touching only a1 selects both, and Distinct
            // drops the duplicate when both are hit. If a2 is locked, the expanded pair is dropped
            // entirely.
            var intersecting = Slide.Elements
                .Where(el => !el.IsLocked && rect.IntersectsWith(GetElementRotatedBoundsCanvasRect(el)))
                .SelectMany(ResolveGroup)
                .Distinct()
                .Where(el => ResolveGroup(el).All(m => !m.IsLocked))
                .ToList();

            if (intersecting.Count == 1)
            {
                SelectedElement = intersecting[0];
                return;
            }

            foreach (var el in intersecting)
                MultiSelectedElements.Add(el);
        }

        // Shows the inline text box, focused with its text selected.
        private void BeginInlineEdit()
        {
            InlineEditBox.Visibility = Visibility.Visible;
            // Focus comes before SelectAll so the selection is shown in the focused box and typing
            // replaces the text.
            InlineEditBox.Focus();
            InlineEditBox.SelectAll();
        }

        private void EndInlineEdit()
        {
            InlineEditBox.Visibility = Visibility.Collapsed;
        }

        private void InlineEditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            EndInlineEdit();
        }

        private void ResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            var members = SelectionMembers();
            if (members.Count == 0)
            {
                _resizeMembers = new List<SlideElement>();
                return;
            }
            // A selection containing a locked member is not resized.
            if (members.Any(m => m.IsLocked))
            {
                _resizeMembers = new List<SlideElement>();
                return;
            }
            _resizeMembers = members;
            // This flag decides at DragCompleted whether an undo record is raised.
            _resizeFromMultiSet = MultiSelectedElements?.Count > 0;
            // The start rects, keyed by Id, are the before values that RaiseArrangeUndoRecorded
            // compares against.
            _resizeStartRects.Clear();
            foreach (var m in _resizeMembers)
                _resizeStartRects[m.Id] = new WpfRect(m.X, m.Y, m.Width, m.Height);
            _resizeStartBounds = ComputeBounds(_resizeMembers);
            // The accumulated deltas start at zero for each drag.
            _resizeAccumDx = 0;
            _resizeAccumDy = 0;
        }
    }
}
