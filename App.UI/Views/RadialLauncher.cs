using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

// Floating wheel toggle for the Tools panel.
//
// Idle dim: after 5 s of no interaction the opacity eases to IdleOpacity
// to keep the launcher out of the operator's drawing path. Any
// mouse-down / touch-down / stylus-down on the launcher brings it back
// to full opacity. Only Opacity is animated; no shader effect is used.

namespace App.UI.Views;

/// <summary>
/// Compact Radial marking-menu launcher button displayed in the Tools panel.
/// A tap raises <see cref="Tapped"/>; a drag moves the launcher across the
/// overlay layer.
///
/// Drag pipes:
///   * MOUSE  — CaptureMouse.
///   * TOUCH  — CaptureTouch(TouchDevice).
///   * STYLUS — CaptureStylus().
/// </summary>
public class RadialLauncher : Border
{
    private const double Diameter = 60;
    private const double EdgeMargin = 14;
    private const double TapSlopPx = 16;

    private readonly Canvas _overlayLayer;

    // Idle-dim state. The idle timer fires Tick once; after 5 s of no
    // interaction the opacity eases to IdleOpacity over DimDuration.
    // Every ResetIdle() call eases back to 1.0 and re-arms the timer.
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DimDuration = TimeSpan.FromMilliseconds(300);
    private const double IdleOpacity = 0.32;
    private readonly System.Windows.Threading.DispatcherTimer _idleTimer;

    private bool _isDragging;
    private bool _dragMoved;
    private DragPipeline _activePipeline;
    private Point _dragStartPointerPos;
    private double _dragStartLeft;
    private double _dragStartTop;
    private TouchDevice? _capturedTouchDevice;

    private enum DragPipeline { None, Mouse, Stylus, Touch }

    public event EventHandler? Tapped;

    public RadialLauncher(Canvas overlayLayer)
    {
        _overlayLayer = overlayLayer;

        Width = Diameter;
        Height = Diameter;
        CornerRadius = new CornerRadius(Diameter / 2);
        Cursor = Cursors.Hand;

        Background = new LinearGradientBrush(
            Color.FromRgb(0x17, 0xE3, 0xA5),
            Color.FromRgb(0x0D, 0xA9, 0x7C),
            angle: 50);

        Effect = new DropShadowEffect
        {
            BlurRadius = 18,
            ShadowDepth = 3,
            Opacity = 0.45,
        };

        Child = BuildMiniWheelGlyph();

        // 5 s idle → dim to IdleOpacity (opacity only). Tick stops the
        // timer so it fires exactly once per idle episode.
        _idleTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Normal)
        {
            Interval = IdleDelay,
        };
        _idleTimer.Tick += (_, _) =>
        {
            // A drag in progress is interaction: the timer keeps running, so the dim waits for a
            // tick after the drag.
            if (_isDragging)
                return;
            // Stopping inside Tick makes the timer fire once per idle episode. Only ResetIdle
            // re-arms it.
            _idleTimer.Stop();
            BeginAnimation(OpacityProperty,
                new DoubleAnimation(IdleOpacity, DimDuration));
        };

        PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (BeginDrag(DragPipeline.Mouse, e.GetPosition(_overlayLayer)))
                CaptureMouse();
            // Handled is set even when BeginDrag declines, so presses on the launcher never reach
            // the drawing surface beneath it.
            e.Handled = true;
        };
        PreviewMouseMove += (_, e) =>
        {
            UpdateDrag(DragPipeline.Mouse, e.GetPosition(_overlayLayer));
            e.Handled = true;
        };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            EndDrag(DragPipeline.Mouse);
            e.Handled = true;
        };
        LostMouseCapture += (_, _) => EndDragIfAbandoned(DragPipeline.Mouse);

        // Stylus path for pen input.
        PreviewStylusDown += (_, e) =>
        {
            if (BeginDrag(DragPipeline.Stylus, e.GetPosition(_overlayLayer)))
                CaptureStylus();
            e.Handled = true;
        };
        PreviewStylusMove += (_, e) =>
        {
            UpdateDrag(DragPipeline.Stylus, e.GetPosition(_overlayLayer));
            e.Handled = true;
        };
        PreviewStylusUp += (_, e) =>
        {
            EndDrag(DragPipeline.Stylus);
            e.Handled = true;
        };
        LostStylusCapture += (_, _) => EndDragIfAbandoned(DragPipeline.Stylus);

        PreviewTouchDown += (_, e) =>
        {
            if (BeginDrag(DragPipeline.Touch,
                    e.GetTouchPoint(_overlayLayer).Position))
            {
                CaptureTouch(e.TouchDevice);
                _capturedTouchDevice = e.TouchDevice;
            }
            e.Handled = true;
        };
        // Only the finger that started the drag moves or ends it; a second finger is ignored.
        PreviewTouchMove += (_, e) =>
        {
            if (e.TouchDevice == _capturedTouchDevice)
                UpdateDrag(DragPipeline.Touch, e.GetTouchPoint(_overlayLayer).Position);
            e.Handled = true;
        };
        PreviewTouchUp += (_, e) =>
        {
            if (e.TouchDevice == _capturedTouchDevice)
                EndDrag(DragPipeline.Touch);
            e.Handled = true;
        };
        LostTouchCapture += (_, _) => EndDragIfAbandoned(DragPipeline.Touch);

        Loaded += (_, _) =>
        {
            // A NaN Left means no position was set by the host, so a default is placed near the
            // bottom-left. A position set before Loaded is kept.
            if (double.IsNaN(Canvas.GetLeft(this)))
            {
                Canvas.SetLeft(this, EdgeMargin);
                // Math.Max keeps the launcher at least EdgeMargin from the top when the overlay is
                // shorter than 60 + 24 px.
                Canvas.SetTop(this, Math.Max(
                    EdgeMargin,
                    _overlayLayer.ActualHeight - Diameter - 24));
            }
            ResetIdle();
        };
    }

    /// <summary>
    /// Centre of the launcher in overlay-local coordinates.
    /// </summary>
    public Point CenterOnOverlay =>
        new(Canvas.GetLeft(this) + Diameter / 2, Canvas.GetTop(this) + Diameter / 2);

    /// <summary>
    /// Eases the launcher back to full opacity and restarts the idle timer.
    /// </summary>
    public void ResetIdle()
    {
        // Any input = back to full strength + reset the idle timer.
        BeginAnimation(OpacityProperty,
            new DoubleAnimation(1.0, DimDuration));

        // Stop then Start restarts the full 5 s interval, rather than continuing the remaining
        // time.
        _idleTimer.Stop();
        _idleTimer.Start();
    }

    /// <summary>
    /// Stops the idle timer so it cannot outlive the owning view.
    /// </summary>
    public void StopTimers()
    {
        _idleTimer.Stop();
    }

    /// <summary>
    /// Lets automation raise Tapped without a pointer. It also clears the idle dim, as a real tap
    /// would.
    /// </summary>
    internal void RaiseTappedForAutomation()
    {
        ResetIdle();
        Tapped?.Invoke(this, EventArgs.Empty);
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
    {
        return new RadialLauncherAutomationPeer(this);
    }

    private bool BeginDrag(DragPipeline pipeline, Point pointerPos)
    {
        // Only one pipeline may own a drag. Pen and touch usually also raise promoted mouse
        // events, and this guard stops the second source from restarting the drag and capturing a
        // second device.
        if (_isDragging)
            return false;

        // Clears any animation holding Canvas.Left, since an active animation would override the
        // SetLeft calls made while dragging.
        BeginAnimation(Canvas.LeftProperty, null);

        _isDragging = true;
        _activePipeline = pipeline;
        _dragMoved = false;
        _dragStartPointerPos = pointerPos;
        _dragStartLeft = Canvas.GetLeft(this);
        _dragStartTop = Canvas.GetTop(this);
        ResetIdle();
        return true;
    }

    private void UpdateDrag(DragPipeline pipeline, Point pointerPos)
    {
        if (!_isDragging)
            return;
        // Moves from a pipeline other than the one that started the drag are ignored, so promoted
        // mouse moves cannot fight the pen or touch drag.
        if (pipeline != _activePipeline)
        {
            ToolbarFreezeDiagnosticLog.Log(
                $"RadialLauncher ignored {pipeline} move - {_activePipeline} drag active");
            return;
        }

        var dx = pointerPos.X - _dragStartPointerPos.X;
        var dy = pointerPos.Y - _dragStartPointerPos.Y;

        // Movement within TapSlopPx on both axes is still treated as a tap. Once either axis
        // exceeds it, _dragMoved latches, so returning inside the slop later keeps dragging and no
        // tap fires. For example, dx = 10, dy = 12 stays a tap, but dx = 17 starts the drag.
        if (!_dragMoved && Math.Abs(dx) <= TapSlopPx && Math.Abs(dy) <= TapSlopPx)
            return;
        _dragMoved = true;

        // Positions are offsets from the drag-start origin, not per-move deltas, so a dropped move
        // event cannot accumulate error.
        Canvas.SetLeft(this, ClampLeft(_dragStartLeft + dx));
        Canvas.SetTop(this, ClampTop(_dragStartTop + dy));
    }

    private void EndDrag(DragPipeline pipeline)
    {
        if (!_isDragging || pipeline != _activePipeline)
            return;

        _isDragging = false;
        _activePipeline = DragPipeline.None;
        ReleaseCaptures();
        ResetIdle();

        ToolbarFreezeDiagnosticLog.Log(
            _dragMoved ? "RadialLauncher drag end (free position)" : "RadialLauncher tap");

        // Tapped fires only when the pointer never left the tap slop. Captures are already
        // released first, so the handler is free to open UI that takes input.
        if (!_dragMoved)
            Tapped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Lost capture ends the drag state without raising Tapped or restarting the idle timer.
    /// EndDrag has usually already cleared _isDragging by the time its own ReleaseCaptures triggers
    /// this, so the guard makes that call a no-op.
    /// </summary>
    private void EndDragIfAbandoned(DragPipeline pipeline)
    {
        if (!_isDragging || pipeline != _activePipeline)
            return;

        _isDragging = false;
        _activePipeline = DragPipeline.None;
    }

    private void ReleaseCaptures()
    {
        if (Mouse.Captured == this)
            ReleaseMouseCapture();
        if (Stylus.Captured == this)
            Stylus.Capture(null);
        // Touch capture is released through the stored device, because the touch-up path has no
        // device argument here.
        if (_capturedTouchDevice is TouchDevice dev)
        {
            ReleaseTouchCapture(dev);
            _capturedTouchDevice = null;
        }
    }

    private double ClampLeft(double left)
    {
        // Math.Max keeps the upper bound at or above EdgeMargin. Math.Clamp throws when min
        // exceeds max, which happens when the overlay is narrower than 60 + 2 × 14 = 88 px, or
        // still has zero size.
        return Math.Clamp(
            left,
            EdgeMargin,
            Math.Max(EdgeMargin, _overlayLayer.ActualWidth - Diameter - EdgeMargin));
    }

    private double ClampTop(double top)
    {
        // Same bound rule as ClampLeft, using the overlay height.
        return Math.Clamp(
            top,
            EdgeMargin,
            Math.Max(EdgeMargin, _overlayLayer.ActualHeight - Diameter - EdgeMargin));
    }

    private static UIElement BuildMiniWheelGlyph()
    {
        // Radii are fractions of the 34 px glyph box: about 16 px outer, 7.5 px inner and 4.4 px
        // hub.
        var outer = 34 * 0.47;
        var inner = 34 * 0.22;
        var hub = 34 * 0.13;
        var center = new Point(17, 17);
        var glyphCanvas = new Canvas
        {
            Width = 34,
            Height = 34,
            IsHitTestVisible = false,
        };

        for (var i = 0; i < 4; i++)
        {
            // Each quarter wedge starts at the top (−π/2) and is inset by 0.16 rad at both ends to
            // leave gaps between wedges. For i = 0 this gives a0 ≈ −1.41 and a1 ≈ −0.16.
            var a0 = (i + 0) / 4.0 * Math.PI * 2 - Math.PI / 2 + 0.16;
            var a1 = (i + 1) / 4.0 * Math.PI * 2 - Math.PI / 2 - 0.16;
            glyphCanvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = BuildWedge(center, inner, outer, a0, a1),
                Fill = new SolidColorBrush(Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
            });
        }

        glyphCanvas.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = hub * 2,
            Height = hub * 2,
            Fill = new SolidColorBrush(Color.FromRgb(0x06, 0x25, 0x1A)),
            Margin = new Thickness(
                center.X - hub,
                center.Y - hub,
                0,
                0),
        });

        return glyphCanvas;
    }

    private static Geometry BuildWedge(
        Point c,
        double r0,
        double r1,
        double a0,
        double a1)
    {
        Point PolarPoint(Point center, double radius, double angle) =>
            new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(PolarPoint(c, r1, a0), isFilled: true, isClosed: true);
            // The outer arc runs clockwise from a0 to a1 and the inner arc runs back
            // counter-clockwise, closing one ring segment. isLargeArc is false, which holds
            // because each wedge spans less than π.
            ctx.ArcTo(PolarPoint(c, r1, a1), new Size(r1, r1), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(PolarPoint(c, r0, a1), true, false);
            ctx.ArcTo(PolarPoint(c, r0, a0), new Size(r0, r0), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        // Frozen geometry is read-only and can be shared cheaply by the renderer.
        geometry.Freeze();
        return geometry;
    }
}
