/*
 * Draws and drives a circular picker on a Canvas. Open clamps the scale, sizes and places the ring
 * inside the overlay, builds the tools ring and starts the open motion. Each ring builder clears
 * the children and the automation target list, lays out evenly spaced wedges with icons and
 * labels, then adds the center hub and the corner size buttons, and finally asks the automation
 * peer to re-read its children. Taps arrive through AttachTap and raise an event for the host,
 * swap to the colors or move ring, or rescale, and the two ring flags tell ApplySizeStep which
 * ring to rebuild.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using App.Annotation;
using App.Core.Models;

namespace App.UI.Views;

/// <summary>
/// Circular tool picker: a ring of tool wedges around a center hub that closes the wheel
/// (or, from the colors/move rings, returns to the tools ring). The ring can be scaled
/// 56–140% with the corner −/+ buttons, presses are optimistic (tap = commit), and the
/// whole thing is pure WPF vector art (no emoji).
/// </summary>
public partial class RadialWheel : Canvas
{
    /// <summary>
    /// Raised from tap handlers on the UI thread. Choosing a tool, a color or a move shortcut does
    /// not close the wheel here; closing is left to the host or the hub.
    /// </summary>
    public event EventHandler<ToolType>? ToolChosen;
    public event EventHandler<double>? SizeScaleChanged;
    public event EventHandler? UndoRequested;
    public event EventHandler<string>? ColorChosen;
    public event EventHandler? CustomColorRequested;
    public event EventHandler? MoveContentRequested;
    public event EventHandler? ResetLayoutRequested;
    public event EventHandler? RestoreOriginalRequested;

    /// <summary>
    /// Scale limits are shared by ComputeRadiiAndPlace, ApplySizeStep and the dimming of the corner
    /// buttons. The 0.001 tolerances used elsewhere absorb floating-point drift around these
    /// bounds.
    /// </summary>
    public const double MinScale = 0.56;
    public const double MaxScale = 1.40;
    private const double ScaleStep = 0.10;

    /// <summary>Floor for the outer radius so the 10 wedge labels stay readable.</summary>
    private const double MinOuterRadius = 91;

    /// <summary>Gap kept between the ring's outer edge and the canvas edge so the
    /// elevation shadow isn't clipped.</summary>
    private const double PadPx = 12;

    /// <summary>Angular gap on each side of a wedge.</summary>
    private const double WedgeGapRadians = 0.03;

    /// <summary>
    /// Set true by Open and false at the start of CloseWheel, before the fade ends, so a pending
    /// fade can tell whether the wheel was reopened.
    /// </summary>
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Public and writable without a range check; it is only clamped to MinScale..MaxScale the next
    /// time ComputeRadiiAndPlace runs.
    /// </summary>
    public double SizeScale { get; set; } = 1.0;
    public Point CenterPoint => _center;
    public double OuterRadius => _outerRadius;

    /// <summary>
    /// Start values match the first frame of AnimateOpen, so the first frame shows no jump.
    /// </summary>
    private readonly ScaleTransform _scale = new(0.55, 0.55);
    private readonly RotateTransform _rotate = new(-14);
    /// <summary>
    /// OpenDuration paces the scale and rotation in AnimateOpen; CloseDuration paces the fade-out
    /// in CloseWheel.
    /// </summary>
    private static readonly TimeSpan OpenDuration = TimeSpan.FromMilliseconds(210);
    private static readonly TimeSpan CloseDuration = TimeSpan.FromMilliseconds(120);

    // Dark ink for glyphs drawn on the light icon plates.
    private static readonly Brush GlyphOnPlateBrush = new SolidColorBrush(Color.FromRgb(0x17, 0x20, 0x1c));

    private Point _center;
    /// <summary>
    /// The point the host asked for, kept apart from the clamped _center so a later size step
    /// re-clamps from the original request instead of drifting from an already-shifted center.
    /// </summary>
    private Point _requestedCenter;
    private Size _overlaySize;
    private double _outerRadius, _innerRadius;
    private ToolType? _activeHighlight;
    /// <summary>
    /// At most one of these two flags is set at a time; ApplySizeStep reads them to rebuild the
    /// ring that is showing.
    /// </summary>
    private bool _showingColorsRing;
    private bool _showingMoveRing;
    private Border? _sizeMinusButton;
    private Border? _sizePlusButton;

    /// <summary>(label, peer element, tap action) per interactive child, for automation + UIA.</summary>
    private readonly List<(string Label, FrameworkElement Element, Action Tap)> _automationTargets = [];
    /// <summary>
    /// The automation peer reads this list. It is emptied and refilled by every ring build, so
    /// entries never outlive the elements they name.
    /// </summary>
    internal IReadOnlyList<(string Label, FrameworkElement Element, Action Tap)> AutomationTargets => _automationTargets;

    public RadialWheel()
    {
        // Hidden until Open. The center transform origin makes the scale and rotation pivot on the
        // ring's center, since the canvas is a square centred on it.
        Visibility = Visibility.Collapsed;
        RenderTransformOrigin = new Point(0.5, 0.5);
        var group = new TransformGroup();
        group.Children.Add(_scale);
        group.Children.Add(_rotate);
        RenderTransform = group;
        Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 5, Opacity = 0.38 };
    }

    public void Open(Point requestedCenter, Size overlaySize, ToolType? activeHighlight)
    {
        _activeHighlight = activeHighlight;
        _requestedCenter = requestedCenter;
        _overlaySize = overlaySize;
        // Must run before any ring is built, because the builders read Width, Height and both
        // radii that it sets. The ring flags are reset afterwards so every open starts on the
        // tools ring.
        ComputeRadiiAndPlace();
        _showingColorsRing = false;
        _showingMoveRing = false;
        BuildToolsRing();
        IsOpen = true;
        Visibility = Visibility.Visible;
        AnimateOpen();
        ToolbarFreezeDiagnosticLog.Log(
            $"RadialWheel.Open center=({_center.X:F0},{_center.Y:F0}) radius={_outerRadius:F0} scale={SizeScale:F2}");
    }

    private void ComputeRadiiAndPlace()
    {
        // Worked example for an overlay of 1920×1080 at scale 1.0: heightCap = clamp(345.6, 150,
        // 240) = 240, screenCap = 540 − 12 = 528, outer = max(91, min(240, 528)) = 240, inner =
        // round(81.6) = 82, half = 252, canvas 504×504.
        SizeScale = Math.Clamp(SizeScale, MinScale, MaxScale);
        var heightCap = Math.Clamp(_overlaySize.Height * 0.32, 150, 240);
        var screenCap = Math.Min(_overlaySize.Width, _overlaySize.Height) / 2 - PadPx;
        // The 91 floor wins even over screenCap. With a 300×200 overlay, screenCap is 88 but the
        // outer radius becomes 91, so the 206 px canvas is taller than the overlay.
        _outerRadius = Math.Max(MinOuterRadius, Math.Min(heightCap * SizeScale, screenCap));
        _innerRadius = Math.Round(_outerRadius * 0.34);
        var half = _outerRadius + PadPx;
        // Keeps the whole canvas inside the overlay where it fits. A request at (100, 500) in the
        // 1920×1080 case gives X = min(max(100, 252), 1668) = 252 and Y = 500. When the overlay is
        // smaller than the canvas, the inner Max pins the center at half.
        _center = new Point(
            Math.Min(Math.Max(_requestedCenter.X, half), Math.Max(half, _overlaySize.Width - half)),
            Math.Min(Math.Max(_requestedCenter.Y, half), Math.Max(half, _overlaySize.Height - half)));
        Width = half * 2;
        Height = half * 2;
        SetLeft(this, _center.X - half);
        SetTop(this, _center.Y - half);
    }

    /// <summary>
    /// Shrinks a base size with the ring scale but never below min. For example, Scaled(46, 26) at
    /// scale 0.56 gives 25.76, which is raised to 26.
    /// </summary>
    private double Scaled(double baseValue, double min) => Math.Max(min, baseValue * SizeScale);

    private void ApplySizeStep(int direction)
    {
        // Rounding to two decimals stops repeated ±0.10 steps from gaining float error. From 1.40,
        // +1 gives 1.5, which clamps back to 1.40; the next check then returns with no rebuild and
        // no event.
        var next = Math.Clamp(Math.Round(SizeScale + direction * ScaleStep, 2), MinScale, MaxScale);
        if (Math.Abs(next - SizeScale) < 0.001) return;
        SizeScale = next;
        // Re-places the canvas around _requestedCenter at the new size, then redraws whichever
        // ring is showing so wedges match the new radii.
        ComputeRadiiAndPlace();
        if (_showingColorsRing) BuildColorsRing();
        else if (_showingMoveRing) BuildMoveRing();
        else BuildToolsRing();
        SizeScaleChanged?.Invoke(this, SizeScale);
    }

    public void CloseWheel()
    {
        // Nothing to do when the wheel is already closed and hidden.
        if (!IsOpen && Visibility != Visibility.Visible) return;
        // Cleared before the fade starts. If Open runs during the fade, the Completed handler sees
        // IsOpen true and leaves the new children in place, and AnimateOpen's opacity animation
        // replaces this fade.
        IsOpen = false;
        ToolbarFreezeDiagnosticLog.Log("RadialWheel.CloseWheel");
        // HoldEnd keeps opacity at 0 after the fade. Only a later opacity animation, such as the
        // one in AnimateOpen, brings it back.
        var fade = new DoubleAnimation(0, CloseDuration) { FillBehavior = FillBehavior.HoldEnd };
        fade.Completed += (_, _) =>
        {
            if (!IsOpen)
            {
                Visibility = Visibility.Collapsed;
                Children.Clear();
            }
        };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Lasso, colors, undo and move wedges are drawn elsewhere. Any other tool, Pen included, falls
    /// through to the pen art.
    /// </summary>
    private static string ArtKeyFor(ToolType tool) => tool switch
    {
        ToolType.BrushPen => "ToolArt.BrushPen",
        ToolType.Highlighter => "ToolArt.Highlighter",
        ToolType.Eraser => "ToolArt.Eraser",
        ToolType.Select => "ToolArt.Select",
        ToolType.Shape => "ToolArt.Shapes",
        _ => "ToolArt.Pen",
    };

    private void BuildToolsRing()
    {
        Children.Clear();
        _automationTargets.Clear();
        // Local center of the square canvas. All polar placement in the ring builders is relative
        // to this point, not to the overlay.
        var c = new Point(Width / 2, Height / 2);

        for (var i = 0; i < ToolWedges.Length; i++)
        {
            var spec = ToolWedges[i];
            // With 10 wedges, each wedge spans 36° minus the gaps, and the first wedge, PEN, is
            // centred straight up.
            var (a0, a1, mid) = WedgeAngles(i, ToolWedges.Length);

            var path = BuildWedgePath(c, a0, a1);
            path.SetResourceReference(Shape.FillProperty, "SurfaceBrush");
            path.SetResourceReference(Shape.StrokeProperty, "LineBrush");
            path.StrokeThickness = 1;
            // Only tool wedges can light up. Colors, undo and move have a null Tool and are
            // skipped by the pattern.
            if (spec.Tool is { } wedgeTool && IsToolHighlighted(wedgeTool))
            {
                path.SetResourceReference(Shape.FillProperty, "AccentSoftBrush");
                // Active tool = Cyberpunk treatment: rim arc traced outside the wedge.
                var rim = new Path
                {
                    Data = BuildArcGeometry(c, _outerRadius + 4, a0 + 0.02, a1 - 0.02),
                    StrokeThickness = 3.5,
                    IsHitTestVisible = false,
                };
                // The rim is added before the wedge, so the wedge paints over it. At outer + 4
                // with a 3.5 stroke it lies outside the wedge edge, and PadPx leaves room for it
                // inside the canvas.
                rim.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
                Children.Add(rim);
            }

            // The same closure is passed to AttachTap and to the automation list, so a pointer tap
            // and an automation Invoke run the same handler.
            var capturedSpec = spec;
            AttachTap(path, spec.Label, () => OnToolWedgeTapped(capturedSpec));
            Children.Add(path);
            _automationTargets.Add((spec.Label, path, () => OnToolWedgeTapped(capturedSpec)));

            // Worked example with inner 82 and outer 240: icons centre at 155 px from the hub, and
            // labels sit 36 px further out at 191 px.
            var iconCenterR = (_innerRadius + _outerRadius) / 2 - 6;
            var iconCenter = PolarPoint(c, iconCenterR, mid);
            var plateSize = Scaled(46, 26);
            // The plate ignores hit testing, so a press on the icon still reaches the wedge path
            // underneath.
            var plate = new Ellipse
            {
                Width = plateSize,
                Height = plateSize,
                Fill = new SolidColorBrush(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)),
                Stroke = new SolidColorBrush(Color.FromArgb(0x22, 0x17, 0x20, 0x1C)),
                StrokeThickness = 1,
                IsHitTestVisible = false,
            };
            SetLeft(plate, iconCenter.X - plateSize / 2);
            SetTop(plate, iconCenter.Y - plateSize / 2);
            Children.Add(plate);

            if (spec.IsMove)
            {
                Children.Add(BuildCenteredGlyph("MoveContent", iconCenter, plateSize));
            }
            else if (spec.Tool is ToolType.Lasso)
            {
                Children.Add(BuildLassoIcon(iconCenter, plateSize));
            }
            else
            {
                var artKey = spec.IsColors ? "ToolArt.Colors"
                    : spec.IsUndo ? "ToolArt.Undo"
                    : ArtKeyFor(spec.Tool!.Value);
                var icon = Scaled(32, 18);
                var image = new Image
                {
                    Width = icon,
                    Height = icon,
                    Source = (ImageSource)FindResource(artKey),
                    IsHitTestVisible = false,
                };
                SetLeft(image, iconCenter.X - icon / 2);
                SetTop(image, iconCenter.Y - icon / 2);
                Children.Add(image);
            }

            var labelPos = PolarPoint(c, iconCenterR + Scaled(36, 26), mid);
            Children.Add(BuildLabel(spec.Label, labelPos));
        }

        Children.Add(BuildHub(c, RingKind.Tools));
        AddSizeButtons();
        RefreshAutomationChildren();
    }

    private void BuildColorsRing()
    {
        Children.Clear();
        _automationTargets.Clear();
        var c = new Point(Width / 2, Height / 2);
        // Always eight wedges. Indices past the preset count become custom-color wedges with a
        // gradient fill, and presets past index 7 get no wedge.
        var colors = PenTool.ColorPresets;

        for (var i = 0; i < 8; i++)
        {
            var isCustom = i >= colors.Count;
            var hex = isCustom ? null : colors[i];
            var (a0, a1, mid) = WedgeAngles(i, 8);

            var path = BuildWedgePath(c, a0, a1);
            path.Stroke = new SolidColorBrush(Color.FromArgb(0x59, 0x80, 0x80, 0x80));
            path.StrokeThickness = 1;
            if (isCustom)
            {
                // FindResource throws if the key cannot be resolved, so this brush must exist in
                // the resources in scope.
                path.Fill = (Brush)FindResource("ToolArt.RainbowGradient");
            }
            else
            {
                path.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(hex));
            }
            var capturedHex = hex;
            Action tap = () =>
            {
                if (capturedHex is null) CustomColorRequested?.Invoke(this, EventArgs.Empty);
                else ColorChosen?.Invoke(this, capturedHex);
            };
            AttachTap(path, "COLOR:" + (hex ?? "CUSTOM"), tap);
            Children.Add(path);

            var labelPos = PolarPoint(c, (_innerRadius + _outerRadius) / 2, mid);
            // Both the label and the automation name use the friendly name when the hex is in
            // ColorNames, which compares case-insensitively, and the raw hex otherwise. The tap
            // log uses the COLOR: prefix form instead.
            var name = isCustom ? "CUSTOM" : (ColorNames.TryGetValue(hex!, out var n) ? n : hex!);
            Children.Add(BuildLabel(name, labelPos, LabelInkFor(hex)));
            _automationTargets.Add((name, path, tap));
        }

        Children.Add(BuildHub(c, RingKind.Colors));
        AddSizeButtons();
        RefreshAutomationChildren();
    }

    /// <summary>The Move action shortcuts: Move content / Reset layout / Restore original.</summary>
    private void BuildMoveRing()
    {
        // Builds three wedges, so each spans 120°, with MOVE centred at the top. The layout
        // otherwise mirrors the tools ring without highlighting.
        Children.Clear();
        _automationTargets.Clear();
        var c = new Point(Width / 2, Height / 2);
        (string Label, string Icon, Action Tap)[] shortcuts =
        [
            ("MOVE", "MoveContent", () => MoveContentRequested?.Invoke(this, EventArgs.Empty)),
            ("RESET", "ResetLayout", () => ResetLayoutRequested?.Invoke(this, EventArgs.Empty)),
            ("RESTORE", "RestoreOriginal", () => RestoreOriginalRequested?.Invoke(this, EventArgs.Empty)),
        ];
        for (var i = 0; i < shortcuts.Length; i++)
        {
            var (label, icon, action) = shortcuts[i];
            var (a0, a1, mid) = WedgeAngles(i, shortcuts.Length);
            var path = BuildWedgePath(c, a0, a1);
            path.SetResourceReference(Shape.FillProperty, "SurfaceBrush");
            path.SetResourceReference(Shape.StrokeProperty, "LineBrush");
            path.StrokeThickness = 1;
            AttachTap(path, label, action);
            Children.Add(path);
            _automationTargets.Add((label, path, action));

            var iconCenterR = (_innerRadius + _outerRadius) / 2 - 6;
            var iconCenter = PolarPoint(c, iconCenterR, mid);
            var plateSize = Scaled(46, 26);
            var plate = new Ellipse
            {
                Width = plateSize,
                Height = plateSize,
                Fill = new SolidColorBrush(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)),
                Stroke = new SolidColorBrush(Color.FromArgb(0x22, 0x17, 0x20, 0x1C)),
                StrokeThickness = 1,
                IsHitTestVisible = false,
            };
            SetLeft(plate, iconCenter.X - plateSize / 2);
            SetTop(plate, iconCenter.Y - plateSize / 2);
            Children.Add(plate);
            Children.Add(BuildCenteredGlyph(icon, iconCenter, plateSize));
            var labelPos = PolarPoint(c, iconCenterR + Scaled(36, 26), mid);
            Children.Add(BuildLabel(label, labelPos));
        }
        Children.Add(BuildHub(c, RingKind.Move));
        AddSizeButtons();
        RefreshAutomationChildren();
    }

    /// <summary>
    /// Resolves "UiIcon." + key + "OnLight", for example UiIcon.MoveContentOnLight. The plate-sized
    /// border centres the small image on the plate.
    /// </summary>
    private Border BuildCenteredGlyph(string iconKey, Point center, double size)
    {
        var icon = Scaled(18, 11);
        var image = new Image
        {
            Source = (ImageSource)FindResource("UiIcon." + iconKey + "OnLight"),
            Width = icon,
            Height = icon,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var border = new Border { Width = size, Height = size, IsHitTestVisible = false, Child = image };
        SetLeft(border, center.X - size / 2);
        SetTop(border, center.Y - size / 2);
        return border;
    }

    /// <summary>
    /// Clean-indie lasso glyph (Revized/Neumorphic): a dashed selection outline with a
    /// handle tail — same dark-ink-on-light-plate language as every wheel wedge icon.
    /// </summary>
    private Viewbox BuildLassoIcon(Point center, double size)
    {
        // 46 px plate ≈ 32 px canvas space (24-unit outline geometry), same ratio as the glyph plates.
        var side = size * 32 / 46;

        var outline = new Path
        {
            Data = Geometry.Parse(
                "M12 3.4c4.4 0 7.6 2.7 7.6 6.1 0 3.5-3.6 6.2-8.2 6.2-1 0-2-.13-2.9-.4"
                + "-1 1.6-2.2 2.9-3.3 3.6-.3.2-.6-.1-.5-.4.5-1.2 1-2.6 1.2-3.9"
                + "C4 13.5 3 11.6 3 9.5 3 6 6.9 3.4 12 3.4Z"),
            Stroke = GlyphOnPlateBrush,
            StrokeThickness = 1.6,
            StrokeDashArray = [2.6, 2.3],
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };

        // Handle: a chunky dark grip from the plate's rim down to the outline, built upright
        // at the origin then tilted toward the lower right (isometric glyph feel).
        var grip = new Rectangle { Width = 2.1, Height = 5.6, RadiusX = 0.65, RadiusY = 0.65, Fill = GlyphOnPlateBrush };
        // Offsets the grip by half its width so it sits centred on the handle canvas origin, which
        // the rotation below pivots around.
        SetLeft(grip, -1.05);
        SetTop(grip, -4.6);
        var head = new Path
        {
            Data = Geometry.Parse("M -1.05,0.7 L 1.05,0.7 L 0,3.1 Z"),
            Fill = GlyphOnPlateBrush,
        };
        var tilt = new TransformGroup();
        // Rotates 38° about the origin first, then moves the handle into place within the 24-unit
        // art space, so the translation is not rotated.
        tilt.Children.Add(new RotateTransform(38));
        tilt.Children.Add(new TranslateTransform(11.3, 2.6));
        var handle = new Canvas { RenderTransform = tilt };
        handle.Children.Add(grip);
        handle.Children.Add(head);

        var art = new Canvas { Width = 24, Height = 24 };
        art.Children.Add(outline);
        art.Children.Add(handle);

        // The Viewbox scales the 24-unit canvas to side. A 46 px plate gives 46 × 32 / 46 = 32 px.
        var box = new Viewbox { Width = side, Height = side, Child = art, IsHitTestVisible = false };
        SetLeft(box, center.X - side / 2);
        SetTop(box, center.Y - side / 2);
        return box;
    }

    private void OnToolWedgeTapped(WedgeSpec spec)
    {
        // These flags route later size steps to the correct ring. AnimateOpen replays the open
        // motion so the ring swap reads as a fresh open.
        if (spec.IsColors)
        {
            // Colors is a drill-in ring, not a select+collapse tool.
            _showingColorsRing = true;
            BuildColorsRing();
            AnimateOpen();
            return;
        }

        if (spec.IsMove)
        {
            _showingMoveRing = true;
            BuildMoveRing();
            AnimateOpen();
            return;
        }

        // Undo raises its event and leaves the ring and the highlight unchanged.
        if (spec.IsUndo)
        {
            UndoRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Optimistic: draw the intended highlight + mode synchronously before the engine roundtrip.
        _activeHighlight = spec.Tool!.Value;
        BuildToolsRing();
        ToolChosen?.Invoke(this, spec.Tool.Value);
    }

    /// <summary>
    /// Pen and Eraser wedges also light up for their variants, FountainPen and PixelEraser, which
    /// have no wedge of their own.
    /// </summary>
    private bool IsToolHighlighted(ToolType wedgeTool) => wedgeTool switch
    {
        ToolType.Pen => _activeHighlight is ToolType.Pen or ToolType.FountainPen,
        ToolType.Eraser => _activeHighlight is ToolType.Eraser or ToolType.PixelEraser,
        _ => _activeHighlight == wedgeTool,
    };

    /// <summary>
    /// Ring layout: <paramref name="total"/> evenly spaced wedges, the first one centred at
    /// the top, each trimmed by a small angular gap on both sides.
    /// </summary>
    private (double A0, double A1, double Mid) WedgeAngles(int index, int total)
    {
        // Angles are in radians on a y-down canvas, so they increase clockwise. For 10 wedges,
        // index 0 gives a0 ≈ −1.855, a1 ≈ −1.287 and mid = −π/2, which is straight up.
        var step = Math.PI * 2 / total;
        var a0 = (index / (double)total) * Math.PI * 2 - Math.PI / 2 - step / 2 + WedgeGapRadians;
        var a1 = a0 + step - WedgeGapRadians * 2;
        return (a0, a1, (a0 + a1) / 2);
    }

    /// <summary>
    /// The inner edge starts 5 px outside the inner radius, leaving a ring of space around the hub.
    /// </summary>
    private Path BuildWedgePath(Point c, double a0, double a1) => new()
    {
        Data = BuildWedgeGeometry(c, _innerRadius + 5, _outerRadius, a0, a1),
        Cursor = Cursors.Hand,
    };

    private TextBlock BuildLabel(string text, Point center, Brush? explicitInk = null)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = Scaled(11, 8),
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            IsHitTestVisible = false,
        };
        if (explicitInk is not null) label.Foreground = explicitInk;
        else label.SetResourceReference(TextBlock.ForegroundProperty, "InkDimBrush");
        // Measuring with unlimited space gives the text's natural size, so the label can be
        // centred on the point before any layout pass.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = label.DesiredSize;
        SetLeft(label, center.X - size.Width / 2);
        SetTop(label, center.Y - size.Height / 2);
        return label;
    }

    /// <summary>Ink (dark) reads on light swatches; white reads everywhere else including black.</summary>
    private static Brush LabelInkFor(string? hex)
    {
        if (hex is null) return Brushes.White;
        var c = AnnotationStrokeConverter.ParseHex(hex);
        // Weights the channels by perceived brightness. For example, #FACC15 gives about 197 and
        // gets dark ink, #2563EB gives about 96 and gets white, and #000000 gives 0 and gets
        // white.
        var luminance = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
        return luminance < 140 ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x17, 0x20, 0x1C));
    }

    private Border BuildHub(Point c, RingKind ring)
    {
        // A dark round hub, scale-aware: on the tools ring it shows a close icon and closes
        // the wheel; on the colors/move rings it shows a back arrow to the tools ring.
        var size = Math.Max(56, (_innerRadius - 5) * 2);
        // Only the tools ring gets a close hub. Colors and move hubs clear both ring flags and
        // rebuild the tools ring.
        var returnsToTools = ring is not RingKind.Tools;
        // The hub grows with the inner radius but never below 56 px. Inner 82 gives (82 − 5) × 2 =
        // 154, while the floor case with outer 91 and inner 31 gives 52, which is raised to 56.
        var iconSize = Scaled(20, 14);
        var arrow = new Image
        {
            Source = (ImageSource)FindResource(returnsToTools ? "UiIcon.ChevronLeftOnGround" : "UiIcon.CloseOnGround"),
            Width = iconSize,
            Height = iconSize,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        var hint = new TextBlock
        {
            Text = returnsToTools ? "TOOLS" : "CLOSE",
            FontSize = Scaled(9, 7),
            FontWeight = FontWeights.Bold,
            Opacity = 0.7,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "GroundBrush");
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(arrow);
        stack.Children.Add(hint);
        var hub = new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Child = stack,
            Cursor = Cursors.Hand,
        };
        hub.SetResourceReference(Border.BackgroundProperty, "InkBrush");
        Action tap = () =>
        {
            if (returnsToTools)
            {
                _showingColorsRing = false;
                _showingMoveRing = false;
                BuildToolsRing();
                AnimateOpen();
            }
            else CloseWheel();
        };
        // The tap log name carries a HUB- prefix, while the automation list below uses the bare
        // TOOLS or CLOSE label.
        AttachTap(hub, returnsToTools ? "HUB-TOOLS" : "HUB-CLOSE", tap);
        SetLeft(hub, c.X - size / 2);
        SetTop(hub, c.Y - size / 2);
        _automationTargets.Add((returnsToTools ? "TOOLS" : "CLOSE", hub, tap));
        return hub;
    }

    /// <summary>
    /// Adds the corner −/+ ring-size buttons, dimmed when the scale is at its limit.
    /// </summary>
    private void AddSizeButtons()
    {
        // Fresh buttons are made on every ring build because Children was cleared. Both buttons
        // stay tappable when dimmed, and ApplySizeStep simply returns at a limit.
        _sizeMinusButton = BuildSizeButton("Subtract", -1);
        _sizePlusButton = BuildSizeButton("Add", 1);
        // Top corners: − top-left, + top-right.
        _sizeMinusButton.Opacity = SizeScale <= MinScale + 0.001 ? 0.35 : 1;
        _sizePlusButton.Opacity = SizeScale >= MaxScale - 0.001 ? 0.35 : 1;
        SetLeft(_sizeMinusButton, 2);
        SetTop(_sizeMinusButton, 2);
        // The plus button's position depends on Width, so it must be placed after
        // ComputeRadiiAndPlace has sized the canvas.
        SetLeft(_sizePlusButton, Width - SizeButtonDiameter - 2);
        SetTop(_sizePlusButton, 2);
        Children.Add(_sizeMinusButton);
        Children.Add(_sizePlusButton);
        _automationTargets.Add(("SIZE-", _sizeMinusButton, () => ApplySizeStep(-1)));
        _automationTargets.Add(("SIZE+", _sizePlusButton, () => ApplySizeStep(1)));
    }

    private const double SizeButtonDiameter = 48;

    private Border BuildSizeButton(string iconKey, int direction)
    {
        // The corner +/− is a pure size control — icon only, no caption.
        var icon = new Image
        {
            Source = (ImageSource)FindResource("UiIcon." + iconKey + "OnGround"),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // 48 px round button (standard touch target).
        var btn = new Border
        {
            Width = SizeButtonDiameter,
            Height = SizeButtonDiameter,
            CornerRadius = new CornerRadius(24),
            Child = icon,
            Cursor = Cursors.Hand,
        };
        btn.SetResourceReference(Border.BackgroundProperty, "InkBrush");
        // The closure captures direction, so the button steps by −1 or +1 for its whole life.
        AttachTap(btn, direction < 0 ? "SIZE-" : "SIZE+", () => ApplySizeStep(direction));
        return btn;
    }

    // ── Input ─────────────────────────────────────────────────────────────────
    // Handle the tap on EITHER device up front — a stylus tap consumes the event (so the
    // synthesized mouse can't double-fire); a genuinely separate mouse press still works.
    private static void AttachTap(UIElement element, string name, Action tap)
    {
        // Acts on press, not release, so a tap commits at once. Marking the preview event handled
        // stops parent elements from also reacting to it.
        element.PreviewStylusDown += (_, e) =>
        {
            e.Handled = true;
            ToolbarFreezeDiagnosticLog.Log($"RadialWheel tap (stylus) {name}");
            tap();
        };
        element.PreviewMouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            // Mouse events promoted from a stylus carry a StylusDevice. Skipping them prevents a
            // stylus tap from running tap twice, while a real mouse press has none and still runs.
            if (e.StylusDevice is not null) return; // the synthesized half of a stylus tap
            ToolbarFreezeDiagnosticLog.Log($"RadialWheel tap (mouse) {name}");
            tap();
        };
    }

    private enum RingKind { Tools, Colors, Move }

    private sealed record WedgeSpec(string Label, ToolType? Tool, bool IsColors, bool IsUndo, bool IsMove = false);

    /// <summary>
    /// Order sets the wedge order clockwise from the top. The count (10) sets each wedge's span,
    /// and MinOuterRadius is tuned for this many labels.
    /// </summary>
    private static readonly WedgeSpec[] ToolWedges =
    [
        new("PEN", ToolType.Pen, false, false),
        new("BRUSH", ToolType.BrushPen, false, false),
        new("MARKER", ToolType.Highlighter, false, false),
        new("ERASER", ToolType.Eraser, false, false),
        new("SELECT", ToolType.Select, false, false),
        new("SHAPES", ToolType.Shape, false, false),
        new("COLORS", null, true, false),
        new("UNDO", null, false, true),
        new("MOVE", null, false, false, IsMove: true),
        new("LASSO", ToolType.Lasso, false, false),
    ];

    /// <summary>
    /// Keys match whatever case PenTool.ColorPresets uses. A preset missing here is labelled with
    /// its hex.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ColorNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["#000000"] = "BLACK",
        ["#EF4444"] = "RED",
        ["#F97316"] = "ORANGE",
        ["#FACC15"] = "YELLOW",
        ["#14B8A6"] = "GREEN",
        ["#2563EB"] = "BLUE",
        ["#FFFFFF"] = "WHITE",
    };

    /// <summary>
    /// Angle 0 points right and, because y grows downward, positive angles turn clockwise.
    /// </summary>
    private static Point PolarPoint(Point c, double r, double angle) =>
        new(c.X + r * Math.Cos(angle), c.Y + r * Math.Sin(angle));

    private static Geometry BuildWedgeGeometry(Point c, double r0, double r1, double a0, double a1)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The large-arc flag is needed only when one wedge spans more than half a turn, which
            // happens only with a single wedge.
            var large = a1 - a0 > Math.PI;
            ctx.BeginFigure(PolarPoint(c, r1, a0), isFilled: true, isClosed: true);
            // Outer arc runs clockwise from a0 to a1, then the path steps inward and the inner arc
            // runs back counterclockwise, closing an annular sector.
            ctx.ArcTo(PolarPoint(c, r1, a1), new Size(r1, r1), 0, large, SweepDirection.Clockwise, true, false);
            ctx.LineTo(PolarPoint(c, r0, a1), isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(PolarPoint(c, r0, a0), new Size(r0, r0), 0, large, SweepDirection.Counterclockwise, true, false);
        }
        // Freezing makes the geometry read-only and shareable. It is never changed after it is
        // built.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Open sweep local to one wedge, traced just outside it (active-tool rim ring).</summary>
    private static Geometry BuildArcGeometry(Point c, double r, double a0, double a1)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Unfilled and unclosed, so only the stroked arc shows, with no chord back to the
            // start.
            ctx.BeginFigure(PolarPoint(c, r, a0), isFilled: false, isClosed: false);
            ctx.ArcTo(PolarPoint(c, r, a1), new Size(r, r), 0, a1 - a0 > Math.PI, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        return geometry;
    }
}
