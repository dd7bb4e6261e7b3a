using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Annotation;
using App.Core.Models;

namespace App.UI.Views;

/// <summary>
/// Filmstrip listing the presentation's slides horizontally, with the
/// currently-shown slide highlighted. The host calls <see cref="SetCurrentSlide"/>
/// whenever the current slide changes from elsewhere; selecting a thumbnail here
/// raises <see cref="SlideSelected"/> for the host to act on.
/// </summary>
public partial class SlideFilmstrip : UserControl
{
    private bool _isSyncingSelection;

    public event EventHandler<Slide>? SlideSelected;

    public SlideFilmstrip()
    {
        InitializeComponent();
        ((System.Collections.Specialized.INotifyCollectionChanged)SlidesListBox.Items).CollectionChanged += (_, e) => { SlideFilmstripDiagnosticLog.Log($"Items.CollectionChanged action={e.Action} newCount={SlidesListBox.Items.Count} at={DateTime.UtcNow:HH:mm:ss.fff}"); };
        DataContextChanged += (_, e) => { SlideFilmstripDiagnosticLog.Log($"DataContextChanged newType={e.NewValue?.GetType().Name ?? "null"} at={DateTime.UtcNow:HH:mm:ss.fff}"); };
        Loaded += (_, _) => { SlideFilmstripDiagnosticLog.Log($"Loaded itemsCount={SlidesListBox.Items.Count} visibility={Visibility} at={DateTime.UtcNow:HH:mm:ss.fff}"); };

        FilmstripScrollViewer.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (BeginDrag(e.GetPosition(FilmstripScrollViewer), e, "Mouse"))
                FilmstripScrollViewer.CaptureMouse();
        };
        FilmstripScrollViewer.PreviewStylusDown += (_, e) =>
        {
            if (BeginDrag(e.GetPosition(FilmstripScrollViewer), e, "Stylus"))
                FilmstripScrollViewer.CaptureStylus();
        };
        FilmstripScrollViewer.PreviewTouchDown += (_, e) =>
        {
            if (BeginDrag(e.GetTouchPoint(FilmstripScrollViewer).Position, e, "Touch"))
                FilmstripScrollViewer.CaptureTouch(e.TouchDevice);
        };

        FilmstripScrollViewer.PreviewMouseMove += (_, e) => ContinueDrag(e.GetPosition(FilmstripScrollViewer));
        FilmstripScrollViewer.PreviewStylusMove += (_, e) => ContinueDrag(e.GetPosition(FilmstripScrollViewer));
        FilmstripScrollViewer.PreviewTouchMove += (_, e) => ContinueDrag(e.GetTouchPoint(FilmstripScrollViewer).Position);

        FilmstripScrollViewer.PreviewMouseLeftButtonUp += (_, e) => EndDrag(e.GetPosition(FilmstripScrollViewer));
        FilmstripScrollViewer.PreviewStylusUp += (_, e) => EndDrag(e.GetPosition(FilmstripScrollViewer));
        FilmstripScrollViewer.PreviewTouchUp += (_, e) => EndDrag(e.GetTouchPoint(FilmstripScrollViewer).Position);
    }

    // Swipe detection. A press is only treated as a swipe once it travels far
    // enough from the press point. A press that never crosses the threshold
    // does not scroll the view; on release it selects the slide under the
    // press point instead.
    private const double SwipeDragThresholdPx = 10d;

    // Velocity tracking and inertia. Velocity is an EMA-smoothed estimate of the
    // most recent swipe speed; a release above the fling threshold hands off to
    // CompositionTarget.Rendering for an exponentially-decaying scroll.
    private const double VelocityEmaAlpha = 0.5;
    private const double MinFlingVelocityPxPerSec = 200d;
    private const double MomentumStopVelocityPxPerSec = 15d;
    // Fraction of velocity retained per second.
    private const double MomentumFrictionPerSecond = 0.05;
    // A finger held still sends no moves, so the estimate keeps the speed from before the pause;
    // a release this long after the last move counts as stopped.
    private const double VelocityStaleAfterSeconds = 0.1;

    private System.Windows.Point? _dragStart;
    private double _dragStartOffset;
    private bool _isSwipeDrag;

    private DateTime _lastMoveTime;
    private double _lastMoveX;
    private double _velocityPxPerSec;

    private double _momentumVelocityPxPerSec;
    private DateTime _lastMomentumTickTime;
    private bool _momentumRunning;

    private bool BeginDrag(System.Windows.Point position, RoutedEventArgs e, string source)
    {
        // Only one press is tracked at a time; a second device pressing while a drag is live is
        // ignored and not captured, so it cannot restart the drag or reset its origin.
        if (_dragStart != null)
            return false;
        // A press received while coasting must cancel the glide first, or the
        // new drag would fight the in-flight animation for the scroll offset.
        StopMomentum();
        _dragStart = position;
        _dragStartOffset = FilmstripScrollViewer.HorizontalOffset;
        _isSwipeDrag = false;
        _lastMoveTime = DateTime.UtcNow;
        _lastMoveX = position.X;
        _velocityPxPerSec = 0;
        // Handling the preview press keeps the ListBox from selecting on press, so selection
        // happens only on release for a non-swipe tap.
        e.Handled = true;
        SlideFilmstripDiagnosticLog.Log($"BeginDrag source={source} pos={position} offset={_dragStartOffset:F0}");
        return true;
    }

    private void ContinueDrag(System.Windows.Point position)
    {
        if (_dragStart is not { } start)
            return;

        var now = DateTime.UtcNow;
        var dt = (now - _lastMoveTime).TotalSeconds;
        // Moves closer together than half a millisecond are skipped for velocity, since dividing
        // by a near-zero interval would spike the estimate; position and time still advance.
        if (dt > 0.0005)
        {
            var instantaneous = (position.X - _lastMoveX) / dt;
            // With alpha 0.5 each sample moves the estimate halfway: from 400 px/s, a sample of
            // 800 px/s gives 600 px/s.
            _velocityPxPerSec += (instantaneous - _velocityPxPerSec) * VelocityEmaAlpha;
        }
        _lastMoveTime = now;
        _lastMoveX = position.X;

        // Delta is measured from the press point, not the previous move, so the scroll tracks the
        // finger exactly once the threshold is crossed, with no drift from accumulated steps.
        var delta = position.X - start.X;

        if (!_isSwipeDrag)
        {
            // Velocity is still tracked below the threshold, so a quick flick that crosses it on
            // its first move already carries a speed.
            if (Math.Abs(delta) < SwipeDragThresholdPx)
                return;
            _isSwipeDrag = true;
            SlideFilmstripDiagnosticLog.Log($"SwipeStart dx={delta:F0}");
        }

        // Dragging right (positive delta) scrolls toward the start; the offset is clamped to the
        // scrollable range so overscroll is never set.
        var target = Math.Clamp(_dragStartOffset - delta, 0, FilmstripScrollViewer.ScrollableWidth);
        FilmstripScrollViewer.ScrollToHorizontalOffset(target);
    }

    private void MomentumTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // Real elapsed time is used rather than a fixed frame step, so the glide decays at the
        // same rate whatever the frame rate.
        var dt = (now - _lastMomentumTickTime).TotalSeconds;
        _lastMomentumTickTime = now;

        // Retaining 5% per second: at 1000 px/s, after half a second the velocity is 1000 ×
        // 0.05^0.5 ≈ 224 px/s.
        _momentumVelocityPxPerSec *= Math.Pow(MomentumFrictionPerSecond, dt);
        // Same sign convention as dragging: positive velocity (finger moving right) lowers the
        // offset.
        var target = FilmstripScrollViewer.HorizontalOffset - _momentumVelocityPxPerSec * dt;
        var clamped = Math.Clamp(target, 0, FilmstripScrollViewer.ScrollableWidth);
        FilmstripScrollViewer.ScrollToHorizontalOffset(clamped);

        // The glide also stops when it hits either end, so it never keeps pushing against the
        // clamp.
        if (Math.Abs(_momentumVelocityPxPerSec) < MomentumStopVelocityPxPerSec
            || clamped != target)
        {
            SlideFilmstripDiagnosticLog.Log($"MomentumStop offset={clamped:F0}");
            StopMomentum();
        }
    }

    private void StopMomentum()
    {
        // Guarding on the flag keeps the Rendering handler from being removed twice and lets
        // BeginDrag call this unconditionally.
        if (!_momentumRunning)
            return;
        CompositionTarget.Rendering -= MomentumTick;
        _momentumRunning = false;
        _momentumVelocityPxPerSec = 0;
    }

    private void EndDrag(System.Windows.Point position)
    {
        if (_dragStart is not { } start)
            return;

        var wasSwipe = _isSwipeDrag;
        _dragStart = null;
        _isSwipeDrag = false;
        // Captures are released before any selection so the ListBox receives later input normally.
        ReleaseAllCaptures();
        if ((DateTime.UtcNow - _lastMoveTime).TotalSeconds > VelocityStaleAfterSeconds)
            _velocityPxPerSec = 0;
        SlideFilmstripDiagnosticLog.Log($"EndDrag wasSwipe={wasSwipe} finalOffset={FilmstripScrollViewer.HorizontalOffset:F0} velocity={_velocityPxPerSec:F0}");

        // A swipe never selects a slide, even if it ends over one.
        if (wasSwipe)
        {
            // A slow release after a swipe just stops where it is; only 200 px/s or faster starts
            // a glide.
            if (Math.Abs(_velocityPxPerSec) >= MinFlingVelocityPxPerSec)
            {
                _momentumVelocityPxPerSec = _velocityPxPerSec;
                // The first tick measures its interval from here; a stale timestamp would apply a
                // huge first step.
                _lastMomentumTickTime = DateTime.UtcNow;
                CompositionTarget.Rendering += MomentumTick;
                _momentumRunning = true;
                SlideFilmstripDiagnosticLog.Log($"MomentumStart velocity={_velocityPxPerSec:F0}");
            }
            return;
        }

        // The press point, not the release point, decides the slide, which matches the tap the
        // user started.
        var slide = FindSlideUnderPoint(start);
        if (slide != null)
            SlidesListBox.SelectedItem = slide;
    }

    // Multiple capture sources may be active at the same instant (mouse + stylus
    // simultaneously). Release every one — checking the specific device first
    // would leave the other capturing, poisoning the next press cycle.
    private void ReleaseAllCaptures()
    {
        if (FilmstripScrollViewer.IsMouseCaptured)
            FilmstripScrollViewer.ReleaseMouseCapture();
        if (FilmstripScrollViewer.IsStylusCaptured)
            FilmstripScrollViewer.ReleaseStylusCapture();
        foreach (var captured in FilmstripScrollViewer.TouchesCaptured.ToList())
            FilmstripScrollViewer.ReleaseTouchCapture(captured);
    }

    private Slide? FindSlideUnderPoint(System.Windows.Point scrollViewerPoint)
    {
        var hit = FilmstripScrollViewer.InputHitTest(scrollViewerPoint) as DependencyObject;
        // The hit element is usually a text or border inside the item template, so the walk climbs
        // to the owning ListBoxItem.
        for (DependencyObject? node = hit; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ListBoxItem { DataContext: Slide slide })
                return slide;
        }
        return null;
    }

    /// <summary>Highlights the thumbnail for <paramref name="slide"/> (or clears the highlight for null) and scrolls it into view.</summary>
    public void SetCurrentSlide(Slide? slide)
    {
        SlideFilmstripDiagnosticLog.Log($"SetCurrentSlide slideOrder={slide?.Order} itemsCount={SlidesListBox.Items.Count} at={DateTime.UtcNow:HH:mm:ss.fff}");
        // The flag suppresses SlideSelected for selection changes the host itself made, avoiding
        // an echo back to the host.
        _isSyncingSelection = true;
        try
        {
            SlidesListBox.SelectedItem = slide;
        }
        finally
        {
            _isSyncingSelection = false;
        }

        if (slide != null)
            SlidesListBox.ScrollIntoView(slide);
    }

    private void SlidesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncingSelection)
            return;
        if (SlidesListBox.SelectedItem is Slide slide)
            SlideSelected?.Invoke(this, slide);
    }
}

/// <summary>
/// Diagnostic logging for the slide filmstrip, buffered to slide_filmstrip_diagnostic.log.
/// </summary>
internal static class SlideFilmstripDiagnosticLog
{
    public static void Log(string message)
    {
        // Writes go through the shared buffer under this file name.
        DiagnosticLogBuffer.Append("slide_filmstrip_diagnostic.log", message);
    }
}
