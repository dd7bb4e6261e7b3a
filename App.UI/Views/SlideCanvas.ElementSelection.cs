/*
 * Restores an edited slide to its save-time layout, draws the eraser cursor ring, logs touch and
 * stylus diagnostics, and handles selecting and dragging slide elements in the editor. Restore
 * takes geometry snapshots and picks the strokes to clear before it overwrites anything, then
 * pushes one undo entry holding both. A mouse press on an element resolves its group or solo
 * selection and then extends the multi-selection, starts a marquee or calls BeginElementMoveDrag.
 * BeginElementMoveDrag records start positions and pixel bounds that RootGrid_PreviewMouseMove
 * later reads to pan, size the marquee or move members. UpdateSelectionBounds recomputes the
 * overlay and re-subscribes to member geometry changes, so the overlay follows the elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Annotation;
using App.Core.Mvvm;
using App.Core.Models;
using App.Presentation;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;

namespace App.UI.Views;

/// <summary>
/// Reusable canvas for rendering a Slide.
/// Used by both the editor and child-facing player.
/// </summary>
public partial class SlideCanvas : UserControl
{
    /// <summary>Editor: slide has unsaved arrange changes.</summary>
    public bool CanRestoreOriginal =>
        Slide?.ContentLayoutModified == true;

    /// <summary>Reset editor geometry and text scales to save-time <c>Original*</c> fields.</summary>
    private void ApplyOriginalSnapshotToElements()
    {
        if (Slide is not { } s)
        {
            return;
        }

        foreach (var el in s.Elements)
        {
            // Only OriginalX is tested; the other Original geometry values are read with .Value,
            // so they must be non-null whenever OriginalX is.
            if (el.OriginalX is not { } ox)
            {
                continue;
            }

            el.X = ox;
            el.Y = el.OriginalY!.Value;
            el.Width = el.OriginalWidth!.Value;
            el.Height = el.OriginalHeight!.Value;
            // Text and stroke scales are copied with no null check, unlike the geometry fields
            // above.
            el.FontSize = el.OriginalFontSize;
            el.LineSpacing = el.OriginalLineSpacing;
            el.StrokeThickness = el.OriginalStrokeThickness;
        }
    }

    /// <summary>
    /// Annotations cleared by restore: when a pre-move id list exists, only strokes not recorded
    /// in it; otherwise all annotations.
    /// </summary>
    private List<AnnotationStroke> GetStrokesToClearOnRestore()
    {
        if (Slide is null)
        {
            return [];
        }

        // Example: PreMoveAnnotationIds = [a, b] and Annotations = a, b, c returns [c]; a null
        // list instead returns a, b and c.
        var pre = Slide.PreMoveAnnotationIds;
        if (pre is null)
        {
            // A new list is returned, so the caller can remove these strokes from
            // Slide.Annotations without iterating the live collection.
            return [.. Slide.Annotations];
        }

        // A hash set makes each annotation's id check constant-time instead of a scan of the id
        // list.
        var preMoveIdSet = pre.ToHashSet();
        return Slide.Annotations.Where(a => !preMoveIdSet.Contains(a.Id)).ToList();
    }

    /// <summary>
    /// Editor only: clears any arranged placement, applies save-time <c>Original*</c> geometry and text scales,
    /// removes arrange-era annotations, then <see cref="UndoManager.PushRestoreOriginal"/> for a single Ctrl+Z undo.
    /// </summary>
    public void RestoreOriginalLayout()
    {
        // The toolbox is required because the selection and the undo manager both come from it.
        if (Slide is not { } slideModel || !CanRestoreOriginal || _toolbox is null)
        {
            return;
        }

        // Pointer interaction, selection, arranged placement and glow strokes are cleared before
        // any geometry changes.
        CancelInFlightPointerInteraction();
        _toolbox.Select.ClearSelection();
        ClearArrangedElement();
        ClearGlowStrokes();

        // The snapshot must be taken before ApplyOriginalSnapshotToElements, because afterwards
        // current and original values match and undo would have nothing to return to. Only
        // elements with all four original geometry values are captured.
        var preElements = Slide.Elements
            .Where(el => el.OriginalX is not null && el.OriginalY is not null
                         && el.OriginalWidth is not null && el.OriginalHeight is not null)
            .Select(el => new ElementGeometrySnapshot(
                el.Id,
                el.X,
                el.Y,
                el.Width,
                el.Height,
                el.OriginalX!.Value,
                el.OriginalY!.Value,
                el.OriginalWidth!.Value,
                el.OriginalHeight!.Value,
                el.FontSize,
                el.OriginalFontSize,
                el.LineSpacing,
                el.OriginalLineSpacing,
                el.StrokeThickness,
                el.OriginalStrokeThickness))
            .ToList();

        // Computed before RemoveModels, since the strokes must still be in Slide.Annotations to be
        // selected.
        var strokesToRemove = GetStrokesToClearOnRestore();

        ApplyOriginalSnapshotToElements();

        RemoveModels(strokesToRemove);

        // One undo entry carries both the removed strokes and the geometry snapshots, so a single
        // Ctrl+Z reverts both together.
        _toolbox.UndoManager.PushRestoreOriginal(
            Slide.Id,
            strokesToRemove,
            preElements);

        DiagnosticLogBuffer.Append(
            "move_content_diagnostic.log",
            $"RestoreOriginal elements={preElements.Count} strokesCleared={strokesToRemove.Count}");

        // The overlay is refreshed after the selection was cleared and geometry changed.
        UpdateSelectionVisualOverlay();

        // Raised last, once the model, the undo stack and the overlay are all updated.
        ArrangeEdited?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateEraserCursorVisual(Point position)
    {
        // No toolbox, or any tool other than EraserTool, removes the ring.
        if (_toolbox?.ActiveTool is not EraserTool eraser)
        {
            HideEraserCursorVisual();
            return;
        }

        ShowEraserCursorAt(position, eraser.DiameterPx);
    }

    private void ShowEraserCursorAt(Point position, double diameterPx)
    {
        // The ellipse is created lazily on first show and added to RootGrid. IsHitTestVisible =
        // false keeps it from taking pointer input from elements beneath it.
        if (_eraserCursorVisual is null)
        {
            _eraserCursorVisual = new Ellipse
            {
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Stroke = Brushes.White,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255))
            };
            RootGrid.Children.Add(_eraserCursorVisual);
        }

        _eraserCursorVisual.Width = diameterPx;
        _eraserCursorVisual.Height = diameterPx;
        // With Left/Top alignment, the margin centres the ring on the pointer: position (300, 200)
        // with diameter 40 gives margin (280, 180).
        _eraserCursorVisual.Margin = new Thickness(
            position.X - diameterPx / 2,
            position.Y - diameterPx / 2,
            0, 0);
    }

    private void HideEraserCursorVisual()
    {
        if (_eraserCursorVisual is not null)
        {
            RootGrid.Children.Remove(_eraserCursorVisual);
        }
        // Cleared so the next show creates and adds a fresh ellipse.
        _eraserCursorVisual = null;
    }

    /// <summary>
    /// Heuristic fist detection. Touch Bounds width/height are contact-shape diameters.
    /// Threshold: either axis ≥ <see cref="FistContactThresholdPx"/>.
    /// </summary>
    private static bool IsFistContact(TouchPoint touchPoint)
        => Math.Max(touchPoint.Bounds.Width, touchPoint.Bounds.Height) >= FistContactThresholdPx;

    /// <summary>
    /// Logs touch event diagnostics to <c>touch_diagnostic_net.log</c> via
    /// <see cref="DiagnosticLogBuffer"/>, including the contact bounds.
    /// Move events are gated behind <see cref="VerboseMoveLogging"/>.
    /// </summary>
    private static void LogTouchDiagnostic(string eventName, TouchEventArgs e, Point position)
    {
        // Move events fire very often, so they are logged only when VerboseMoveLogging is on;
        // every other event name is always logged.
        if (eventName == "Move" && !VerboseMoveLogging)
        {
            return;
        }

        // Contact width and height are written without decimals next to the device id and
        // position.
        var area = e.GetTouchPoint(null).Bounds;
        DiagnosticLogBuffer.Append(
            "touch_diagnostic_net.log",
            $"{eventName} device={e.TouchDevice.Id} pos=({position.X:F0},{position.Y:F0}) " +
            $"size={area.Width:F0}x{area.Height:F0}");
    }

    /// <summary>
    /// Logs the first StylusPoint's Width/Height properties, when present, along with point count and
    /// stylus/tablet ids. Move events are gated behind <see cref="VerboseMoveLogging"/>.
    /// Targets <c>stylus_events_diagnostic.log</c> via <see cref="DiagnosticLogBuffer"/>.
    /// </summary>
    private static void LogStylusDiagnostic(string eventName, StylusEventArgs e, Point position)
    {
        if (eventName == "Move" && !VerboseMoveLogging)
        {
            return;
        }

        try
        {
            // GetStylusPoints can throw InvalidOperationException, which the catch below absorbs
            // so logging never breaks input handling.
            var points = e.GetStylusPoints(null);
            var stylusDims = "n/a";
            if (points.Count > 0)
            {
                var firstPoint = points[0];
                var description = firstPoint.Description;
                // Width and Height are written only when the point's description carries both
                // properties; otherwise the size is logged as "n/a".
                if (description.HasProperty(StylusPointProperties.Width)
                    && description.HasProperty(StylusPointProperties.Height))
                {
                    var width = firstPoint.GetPropertyValue(StylusPointProperties.Width);
                    var height = firstPoint.GetPropertyValue(StylusPointProperties.Height);
                    stylusDims = $"{width}x{height}";
                }
            }
            DiagnosticLogBuffer.Append(
                "stylus_events_diagnostic.log",
                $"{eventName} pos=({position.X:F0},{position.Y:F0}) size={stylusDims} pointCount={points.Count} " +
                $"stylusId={e.StylusDevice?.Id.ToString() ?? "null"} tablet={e.StylusDevice?.TabletDevice?.Id.ToString() ?? "null"}");
        }
        catch (InvalidOperationException)
        {
            // Stylus points not available in this context; skip logging.
        }
    }

    /// <summary>
    /// Records a single collected stroke that was discarded as suppressed. Targets
    /// <c>stylusplugin_diagnostic.log</c> via <see cref="DiagnosticLogBuffer"/>.
    /// </summary>
    private static void LogSuppressedStrokeDiscarded()
    {
        DiagnosticLogBuffer.Append("stylusplugin_diagnostic.log", "StrokeCollected: DISCARDED suppressed stroke");
    }

    private void PerformFistErase(Point position)
    {
        // The activity time is stamped before erasing, whether or not anything is hit.
        _lastFistActivityUtc = DateTime.UtcNow;
        // The erased-strokes handler runs only when TryErase reports a hit, and it gets both the
        // erased and the modified strokes.
        if (EraseEngine.TryErase(AnnotationInkCanvas, position, _fistEraseDiameter, out var erased, out var modified))
        {
            OnStrokesErased(this, new ErasedStrokesEventArgs(erased, modified));
        }
    }

    /// <summary>
    /// Expands a clicked element to its entire <see cref="SlideElement.GroupId"/> membership when
    /// the element is grouped and is not the solo-selected <see cref="_soloSelected"/>. Solo
    /// (<see cref="_soloSelected"/>) and standalone (<c>GroupId == null</c>) elements resolve to a
    /// one-element list, so a drag moves only that element.
    /// </summary>
    private List<SlideElement> ResolveGroup(SlideElement element)
    {
        // A solo-selected element stays alone even when grouped, so a double-clicked group member
        // can be dragged on its own.
        if (ReferenceEquals(element, _soloSelected))
        {
            return [element];
        }

        if (element.GroupId is not { } groupId || Slide is null)
        {
            return [element];
        }

        // The result includes the clicked element itself, and locked group members are kept;
        // callers check IsLocked on the result.
        return Slide.Elements.Where(el => el.GroupId == element.GroupId).ToList();
    }

    /// <summary>
    /// The current drag/bounds subject: the full multi-marquee set when present, else the
    /// (possibly group-expanded) primary selection. Empty when nothing is selected.
    /// </summary>
    private List<SlideElement> SelectionMembers()
    {
        // Each marquee member expands to its group, and Distinct removes repeats. Example: A and B
        // share a group with C, so [A, B] gives [A, B, C] twice and then [A, B, C].
        if (MultiSelectedElements is { Count: > 0 } multi)
        {
            return multi.SelectMany(ResolveGroup).Distinct().ToList();
        }

        return SelectedElement is { } primary ? ResolveGroup(primary) : [];
    }

    private static Rect ComputeBounds(IReadOnlyList<SlideElement> members)
    {
        // Min and Max throw on an empty list, so callers pass at least one member. Example: A
        // (0.1, 0.2, 0.3×0.1) and B (0.5, 0.1, 0.2×0.2) give Rect(0.1, 0.1, 0.6, 0.2).
        var left = members.Min(m => m.X);
        var top = members.Min(m => m.Y);
        var right = members.Max(m => m.X + m.Width);
        var bottom = members.Max(m => m.Y + m.Height);
        return new Rect(left, top, right - left, bottom - top);
    }

    private void UpdateSelectionBounds()
    {
        // Subscriptions are updated before the empty check, so clearing the selection also drops
        // the old subscriptions.
        var members = SelectionMembers();
        RewatchBoundsMembers(members);
        if (members.Count == 0)
        {
            IsSelectionOverlayVisible = false;
            return;
        }

        var bounds = ComputeBounds(members);
        SelectionLeft = bounds.Left;
        SelectionTop = bounds.Top;
        SelectionWidth = bounds.Width;
        SelectionHeight = bounds.Height;
        IsSelectionOverlayVisible = true;
    }

    private void ClearMultiSelect() => MultiSelectedElements?.Clear();

    /// <summary>
    /// Keeps a geometry-change subscription on exactly the current bounds members, so selection
    /// bounds stay live. No-op when the set is unchanged (the common hover/drag case), keeping
    /// pointer events cheap.
    /// </summary>
    private void RewatchBoundsMembers(List<SlideElement> members)
    {
        // SequenceEqual is order-sensitive, so the same members in a new order cause a harmless
        // re-subscribe.
        if (_boundsWatchedMembers.SequenceEqual(members))
        {
            return;
        }

        // Old handlers are detached first; otherwise repeated calls would stack handlers and
        // recompute the bounds several times per change.
        foreach (var member in _boundsWatchedMembers)
        {
            member.PropertyChanged -= BoundsMember_PropertyChanged;
        }

        _boundsWatchedMembers.Clear();
        _boundsWatchedMembers.AddRange(members);

        foreach (var member in _boundsWatchedMembers)
        {
            member.PropertyChanged += BoundsMember_PropertyChanged;
        }
    }

    private void BoundsMember_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only position and size changes affect the bounds; every other property change is
        // ignored.
        if (e.PropertyName is nameof(SlideElement.X) or nameof(SlideElement.Y)
            or nameof(SlideElement.Width) or nameof(SlideElement.Height))
        {
            UpdateSelectionBounds();
        }
    }

    private SlideElement? FindNextElementAtPoint(Point point, ICollection<SlideElement> excludeSet)
    {
        // WPF reports hits front to back, so the list is ordered topmost first. One element yields
        // many visual hits, which the Contains check collapses to a single entry.
        var stack = new List<SlideElement>();
        VisualTreeHelper.HitTest(
            RootGrid,
            null,
            result =>
            {
                if (FindContentPresenterElement(result.VisualHit) is { } hit && !stack.Contains(hit))
                {
                    stack.Add(hit);
                }
                return HitTestResultBehavior.Continue;
            },
            new PointHitTestParameters(point));
        // Example: the stack [L, E1, E2] with L excluded returns E1; null when every element under
        // the point is excluded.
        return stack.FirstOrDefault(candidate => !excludeSet.Contains(candidate));
    }

    private static SlideElement? FindContentPresenterElement(DependencyObject? visual)
    {
        // The walk climbs visual parents to the first ContentPresenter whose DataContext is a
        // SlideElement, the item container for that element.
        while (visual is not null)
        {
            if (visual is ContentPresenter cp && cp.DataContext is SlideElement el)
            {
                return el;
            }
            visual = VisualTreeHelper.GetParent(visual);
        }
        return null;
    }

    private void ElementContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEditable)
        {
            return;
        }

        if (sender is not FrameworkElement container || container.DataContext is not SlideElement element)
        {
            return;
        }

        // Marked handled once the press is on a real element, so it does not keep routing to
        // ancestors.
        e.Handled = true;

        // Locked elements never start a drag; the press is redirected to the unlocked element
        // beneath the pointer.
        if (element.IsLocked)
        {
            // Ctrl on a locked element adds the next unselected, unlocked element under the
            // pointer to the multi-selection and never removes one.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (MultiSelectedElements is not { } ctrlLockedMulti)
                {
                    return;
                }

                SelectedElement = null;
                var lockedNextElement = FindNextElementAtPoint(
                    e.GetPosition(RootGrid),
                    ctrlLockedMulti.Concat(LockedElements()).ToList());
                if (lockedNextElement is not null)
                {
                    ctrlLockedMulti.Add(lockedNextElement);
                }

                return;
            }

            // The topmost unlocked element under the pointer becomes the marquee's tap target, so
            // a press that never grows past the tap threshold can still pick it.
            var pivot = FindNextElementAtPoint(
                e.GetPosition(RootGrid),
                LockedElements());
            ClearMultiSelect();
            EndInlineEdit();
            _isMarqueeSelecting = true;
            _marqueeStart = e.GetPosition(RootGrid);
            _marqueeTapTarget = pivot;
            _marqueeFromLocked = true;
            // RootGrid captures the mouse, so marquee moves keep arriving even when the pointer
            // leaves the elements.
            RootGrid.CaptureMouse();
            return;
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (MultiSelectedElements is not { } multi)
            {
                return;
            }

            // Ctrl-click works only on the multi-selection; the single primary selection is
            // dropped.
            SelectedElement = null;

            // Clicking a selected element cycles to the next unselected element beneath it.
            // Example: with E1 over E2 and {E1} selected, Ctrl-click adds E2; another finds
            // nothing new and removes E1.
            if (multi.Contains(element))
            {
                var nextElement = FindNextElementAtPoint(
                    e.GetPosition(RootGrid),
                    multi.Concat(LockedElements()).ToList());
                if (nextElement is not null)
                {
                    multi.Add(nextElement);
                }
                else
                {
                    multi.Remove(element);
                }
            }
            else
            {
                multi.Add(element);
            }

            return;
        }

        // A plain press on a member of the group-expanded multi-selection drags the whole set and
        // keeps it selected.
        if (MultiSelectedElements is { Count: > 0 } existingMulti)
        {
            var members = SelectionMembers();
            if (members.Count > 0 && members.Contains(element))
            {
                EndInlineEdit();
                BeginElementMoveDrag(members, e.GetPosition(RootGrid), container);
                // Set after the call because BeginElementMoveDrag resets it to false.
                _moveFromMultiSet = true;
                return;
            }
        }

        // Any other press drops the multi-selection and falls back to single selection.
        ClearMultiSelect();
        EndInlineEdit();

        // A double-click on a grouped member that is not already solo isolates it and drags it
        // alone. A further double-click on that now-solo text element skips this branch and
        // reaches inline editing.
        if (e.ClickCount >= 2 && element.GroupId is not null && !ReferenceEquals(_soloSelected, element))
        {
            _soloSelected = element;
            SelectedElement = element;
            UpdateSelectionBounds();
            BeginElementMoveDrag([element], e.GetPosition(RootGrid), container);
            return;
        }

        if (e.ClickCount >= 2 && element.Text is not null)
        {
            SelectedElement = element;
            BeginInlineEdit();
            return;
        }

        // A press on the already selected element drags its group, unless any group member is
        // locked.
        if (ReferenceEquals(SelectedElement, element))
        {
            var members = ResolveGroup(element);
            if (members.Any(m => m.IsLocked))
            {
                return;
            }

            BeginElementMoveDrag(members, e.GetPosition(RootGrid), container);
            return;
        }

        // A new selection starts dragging on the same press, unless its group contains a locked
        // element.
        SelectedElement = element;
        var expanded = ResolveGroup(element);
        if (!expanded.Any(m => m.IsLocked))
        {
            BeginElementMoveDrag(expanded, e.GetPosition(RootGrid), container);
        }
    }

    private void BeginElementMoveDrag(
        List<SlideElement> members,
        Point pos,
        FrameworkElement container)
    {
        _moveStartMouse = pos;
        _moveMembers = members;
        _moveStartPositions.Clear();
        _moveUndoStartRects.Clear();

        foreach (var member in members)
        {
            // Start positions drive the per-move deltas, and the start rectangles keep the full
            // geometry for undo; both are keyed by element id.
            _moveStartPositions[member.Id] = (member.X, member.Y);
            _moveUndoStartRects[member.Id] = new Rect(member.X, member.Y, member.Width, member.Height);
        }

        var bounds = ComputeBounds(members);
        // Bounds go from slide fractions to pixels for the clamps in the move handler. Example: X
        // 0.1 and width 0.2 with SlideWidth 1920 give left 192 and width 384.
        _moveStartBoundsPx = new Rect(
            bounds.X * SlideWidth,
            bounds.Y * SlideHeight,
            bounds.Width * SlideWidth,
            bounds.Height * SlideHeight);
        _moveThresholdCrossed = false;
        _moveFromMultiSet = false;
        // The screen origin and viewbox scale are captured so the move handler can spot a pan,
        // zoom or layout shift during the drag.
        _moveStartRootScreenOrigin = RootGrid.PointToScreen(new Point(0, 0));
        _moveStartViewboxScale = GetViewboxScale();
        _isMoving = true;
        _moveTarget = container;
        container.CaptureMouse();
    }

    /// <summary>
    /// Empty when there is no slide, so callers can concatenate it without a null check.
    /// </summary>
    private List<SlideElement> LockedElements() =>
        Slide?.Elements.Where(el => el.IsLocked).ToList()
        ?? [];

    private void LockBadge_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEditable)
        {
            return;
        }

        if (sender is not FrameworkElement badge || badge.DataContext is not SlideElement element)
        {
            return;
        }

        // A badge press selects the locked element without starting a drag or a marquee.
        e.Handled = true;

        ClearMultiSelect();
        EndInlineEdit();
        SelectedElement = element;
    }

    private void RootGrid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (IsEditable)
        {
            // The cursor position is reported on every editor move, before any mode branch can
            // return.
            EditorCursorMoved?.Invoke(this, e.GetPosition(RootGrid));
        }

        if (_isPanning)
        {
            var posVb = e.GetPosition(ViewboxRoot);
            var scale = GetViewboxScale();
            // The pointer travel in viewbox coordinates is divided by the scale to get translate
            // units: 100 px at scale 2 moves the translate by 50.
            ZoomTranslate.X = _panStartTranslateX + (posVb.X - _panStartMouse.X) / scale;
            ZoomTranslate.Y = _panStartTranslateY + (posVb.Y - _panStartMouse.Y) / scale;
            return;
        }

        if (_isMarqueeSelecting)
        {
            var cur = e.GetPosition(RootGrid);
            var marqRect = new Rect(_marqueeStart, cur);
            // The marquee appears only once either side reaches the tap threshold, so a short
            // press stays a tap. Rect(Point, Point) normalises dragging up or left.
            if (marqRect.Width >= MarqueeTapThresholdPx || marqRect.Height >= MarqueeTapThresholdPx)
            {
                Canvas.SetLeft(EditorMarquee, marqRect.X);
                Canvas.SetTop(EditorMarquee, marqRect.Y);
                EditorMarquee.Width = marqRect.Width;
                EditorMarquee.Height = marqRect.Height;
                EditorMarquee.Visibility = Visibility.Visible;
            }
            return;
        }

        if (!_isMoving || _moveStartMouse is null)
        {
            return;
        }

        var currentMouse = e.GetPosition(RootGrid);

        var currentRootOrigin = RootGrid.PointToScreen(new Point(0, 0));
        var currentScale = GetViewboxScale();
        // If the root moved more than half a pixel on screen or the scale changed, pointer
        // coordinates changed meaning. The drag re-bases its start mouse, positions and pixel
        // bounds without moving anything, so members do not jump.
        if (Math.Abs(currentRootOrigin.X - _moveStartRootScreenOrigin.X) > 0.5
            || Math.Abs(currentRootOrigin.Y - _moveStartRootScreenOrigin.Y) > 0.5
            || Math.Abs(currentScale - _moveStartViewboxScale) > 0.001)
        {
            _moveStartRootScreenOrigin = currentRootOrigin;
            _moveStartViewboxScale = currentScale;
            _moveStartMouse = currentMouse;
            foreach (var member in _moveMembers)
            {
                _moveStartPositions[member.Id] = (member.X, member.Y);
            }
            var rescaledBounds = ComputeBounds(_moveMembers);
            _moveStartBoundsPx = new Rect(
                rescaledBounds.X * SlideWidth,
                rescaledBounds.Y * SlideHeight,
                rescaledBounds.Width * SlideWidth,
                rescaledBounds.Height * SlideHeight);
            return;
        }

        var dx = currentMouse.X - _moveStartMouse.Value.X;
        var dy = currentMouse.Y - _moveStartMouse.Value.Y;

        // Until the scaled travel reaches the system drag distance on either axis, nothing moves.
        // Example: dx 6 at scale 0.5 counts as 3.
        if (!_moveThresholdCrossed)
        {
            var scale = GetViewboxScale();
            if (Math.Abs(dx) * scale < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(dy) * scale < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            _moveThresholdCrossed = true;
        }

        // Snapping runs before clamping, so the clamps limit the snapped delta.
        ApplyMoveSnap(ref dx, ref dy);

        // The clamps keep the selection's right edge at least MinEditorVisiblePx from the left and
        // its left edge at most 1860. Example: Left 1700 with dx 300 is clamped to 160.
        dx = Math.Clamp(
            dx,
            MinEditorVisiblePx - _moveStartBoundsPx.Right,
            1860 - _moveStartBoundsPx.Left);
        dy = Math.Clamp(
            dy,
            MinEditorVisiblePx - _moveStartBoundsPx.Bottom,
            1020 - _moveStartBoundsPx.Top);

        // The pixel delta goes back to slide fractions: dx 192 with SlideWidth 1920 gives 0.1.
        var deltaX = dx / SlideWidth;
        var deltaY = dy / SlideHeight;

        // Each member moves from its own start position by the same delta, which keeps the
        // members' relative layout.
        foreach (var member in _moveMembers)
        {
            var (startX, startY) = _moveStartPositions[member.Id];
            member.X = startX + deltaX;
            member.Y = startY + deltaY;
        }

        // The overlay is recomputed once after all members have moved.
        UpdateSelectionBounds();
    }
}
