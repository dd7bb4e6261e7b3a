/*
 * Drives a floating annotation toolbar on a canvas overlay. Its buttons and a wheel API switch the
 * active tool of the shared AnnotationToolbox. Four option panels and a timer widget sit on the
 * same overlay, placed beside the toolbar or beside the wheel. _penStyle picks which of the pen,
 * brush pen and small tip tools every pen read, write and activation targets. Dragging the grip
 * snaps the toolbar to the nearer side edge, which sets _anchoredRight for panel placement, the
 * toggle tab and hiding. An idle timer, restarted by each interaction, slides the toolbar mostly
 * off screen; taps bring it back, and short time windows swallow echoes of a tap. Undo, redo, lock
 * and delete go to the host as events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Annotation;
using App.Core.Models;
using App.UI.Controls;

namespace App.UI.Views;

public partial class PresentToolbar : UserControl
{
    /// <summary>
    /// Shared by the snap, hide and show animations, so all three slide over the same 200 ms.
    /// </summary>
    private static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Gap kept between the toolbar and the overlay's side edge when docked or snapped; with a 1920
    /// px overlay and a 60 px wide toolbar, the right dock sits at left = 1920 - 60 - 16 = 1844.
    /// </summary>
    private const double EdgeMargin = 16.0;
    private const double PeekWidth = 6.0; // amount of toolbar left visible when hidden
    /// <summary>
    /// Space left between the toolbar or the wheel and any panel placed beside it.
    /// </summary>
    private const double PanelGap = 12.0;
    /// <summary>
    /// Opacity of the hidden toolbar body; ShowToolbar animates back to 0.95, not to 1.
    /// </summary>
    private const double HiddenOpacity = 0.45;

    /// <summary>
    /// Holds the tool objects and their settings; this toolbar only writes their properties and
    /// calls the Activate methods.
    /// </summary>
    private readonly AnnotationToolbox _toolbox;
    /// <summary>
    /// The canvas the toolbar sits on; panels, the timer widget and the reveal shield are added to
    /// it as siblings, so every position here is in overlay coordinates.
    /// </summary>
    private readonly Canvas _overlayLayer;
    /// <summary>
    /// The panels start collapsed and are only shown or hidden afterwards; a collapsed panel
    /// reports zero ActualWidth until a layout pass runs after it becomes visible.
    /// </summary>
    private readonly PenOptionsPanel _penOptionsPanel = new() { Visibility = Visibility.Collapsed };
    private readonly PenOptionsPanel _highlighterOptionsPanel = new() { Visibility = Visibility.Collapsed };
    private readonly EraserOptionsPanel _eraserOptionsPanel = new() { Visibility = Visibility.Collapsed };
    private readonly ShapeOptionsPanel _shapeOptionsPanel = new() { Visibility = Visibility.Collapsed };
    private readonly TimerWidget _timerWidget = new();
    /// <summary>
    /// Fires after 10 s without a restart and hides the toolbar; ResetIdleTimer stops and starts
    /// it, so the 10 s count from the last interaction.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new(DispatcherPriority.Normal)
    {
        Interval = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// True only between a grip press and its release or capture loss; HideToolbar refuses to hide
    /// while it is set.
    /// </summary>
    private bool _isDragging;
    private System.Windows.Point _dragStartPointerPos;
    private double _dragStartLeft;
    private double _dragStartTop;
    /// <summary>
    /// Starts true to match the right-edge dock done on Loaded; only SnapToNearestEdge changes it.
    /// </summary>
    private bool _anchoredRight = true;
    private bool _isHidden;
    /// <summary>
    /// The timestamps start at DateTime.MinValue, so the first elapsed-time checks see a huge gap
    /// and never swallow a tap.
    /// </summary>
    private DateTime _toggleTabTapAt = DateTime.MinValue;
    /// <summary>
    /// Any value other than BrushPen or SmallTip is treated as the plain pen by every switch below.
    /// </summary>
    private ToolType _penStyle = ToolType.Pen;
    private bool _selectionLocked;
    /// <summary>
    /// Time of the last reveal tap; presses on the body within 400 ms after it are consumed, and
    /// the shield stays up for 350 ms after it.
    /// </summary>
    private DateTime _revealTapAt = DateTime.MinValue;
    /// <summary>
    /// Set only by hides that came from a tab tap; reveal taps within 250 ms of it are swallowed.
    /// </summary>
    private DateTime _lastHideAt = DateTime.MinValue;
    /// <summary>
    /// Created on the first hide and reused after that.
    /// </summary>
    private Border? _revealShield;
    private const double RevealShieldWidth = 28.0;

    public PresentToolbar(AnnotationToolbox toolbox, Canvas overlayLayer)
    {
        // InitializeComponent must run first, because the handlers below attach to named XAML
        // elements such as ToolbarBody and ToolbarToggleTab.
        InitializeComponent();
        _toolbox = toolbox;
        _overlayLayer = overlayLayer;
        // All four panels share z-index 130, so they draw above the timer widget at 90 and the
        // reveal shield at 65.
        _overlayLayer.Children.Add(_penOptionsPanel);
        Panel.SetZIndex(_penOptionsPanel, 130);
        _overlayLayer.Children.Add(_highlighterOptionsPanel);
        Panel.SetZIndex(_highlighterOptionsPanel, 130);
        _overlayLayer.Children.Add(_eraserOptionsPanel);
        Panel.SetZIndex(_eraserOptionsPanel, 130);
        _overlayLayer.Children.Add(_shapeOptionsPanel);
        Panel.SetZIndex(_shapeOptionsPanel, 130);
        _penOptionsPanel.CloseRequested += (_, _) => ClosePenOptionsPanel();
        _highlighterOptionsPanel.CloseRequested += (_, _) => CloseHighlighterOptionsPanel();
        _eraserOptionsPanel.CloseRequested += (_, _) => CloseEraserOptionsPanel();
        _shapeOptionsPanel.CloseRequested += (_, _) => CloseShapeOptionsPanel();
        _overlayLayer.Children.Add(_timerWidget);
        Panel.SetZIndex(_timerWidget, 90);
        _timerWidget.Configure(_overlayLayer);

        _penOptionsPanel.Configure(PenTool.ColorPresets);
        _penOptionsPanel.SetStyleSelectorVisible(true);
        // Each pen setting change calls RawHidDigitizerMonitor.InvalidateSample, writes to the
        // tool chosen by _penStyle and then reactivates that style, so editing a setting also
        // switches to the pen.
        _penOptionsPanel.ColorSelected += (_, hex) => { RawHidDigitizerMonitor.InvalidateSample(); SetPenStyleColor(hex); ActivateCurrentPenStyle(); };
        _penOptionsPanel.ThicknessChanged += (_, px) => { RawHidDigitizerMonitor.InvalidateSample(); SetPenStyleThickness(px); ActivateCurrentPenStyle(); };
        _penOptionsPanel.InvertedColorSelected += (_, hex) => { RawHidDigitizerMonitor.InvalidateSample(); SetPenStyleInvertedColor(hex); ActivateCurrentPenStyle(); };
        _penOptionsPanel.InvertedThicknessChanged += (_, px) => { RawHidDigitizerMonitor.InvalidateSample(); SetPenStyleInvertedThickness(px); ActivateCurrentPenStyle(); };
        _penOptionsPanel.CalibrateAutoDetectRequested += (_, _) => CalibrateAutoDetectRequested?.Invoke(this, EventArgs.Empty);
        _penOptionsPanel.InvertedActiveToggled += (_, isOn) =>
        {
            RawHidDigitizerMonitor.InvalidateSample();
            SetActivePenStyleInverted(isOn);
            ActivateCurrentPenStyle();
            UpdateActiveVisual();
            ResetIdleTimer();
        };
        _penOptionsPanel.StyleChanged += (_, style) =>
        {
            RawHidDigitizerMonitor.InvalidateSample();
            // The inversion flag is read from the outgoing style before _penStyle changes and then
            // written to the incoming style. Example: plain pen with inversion on, switch to
            // BrushPen, and the brush pen now has inversion on as well.
            var wasInverted = GetPenStyleSettings().Invert;
            _penStyle = style;
            SetActivePenStyleInverted(wasInverted);
            ActivateCurrentPenStyle();
            UpdateActiveVisual();
            var settings = GetPenStyleSettings();
            // The panel is refilled with the new style's own colours and thicknesses, since each
            // style keeps separate settings.
            _penOptionsPanel.SetState(settings.Color, settings.Thickness, _penStyle,
                glowOn: false, settings.InvertedColor, settings.InvertedThickness, settings.Invert);
        };

        _highlighterOptionsPanel.Configure(HighlighterTool.ColorPresets);
        // Highlighter, eraser and glow changes write straight to their toolbox tools and
        // reactivate them, with no _penStyle routing.
        _highlighterOptionsPanel.ColorSelected += (_, hex) =>
        {
            _toolbox.Highlighter.Color = hex;
            _toolbox.ActivateHighlighter();
        };
        _highlighterOptionsPanel.ThicknessChanged += (_, px) =>
        {
            _toolbox.Highlighter.ThicknessPx = px;
            _toolbox.ActivateHighlighter();
        };
        _highlighterOptionsPanel.SetGlowToggleVisible(true);
        _highlighterOptionsPanel.GlowToggled += (_, on) =>
        {
            _toolbox.Highlighter.GlowMode = on;
            _toolbox.ActivateHighlighter();
            ResetIdleTimer();
        };

        _eraserOptionsPanel.DiameterChanged += (_, px) =>
        {
            _toolbox.Eraser.DiameterPx = px;
            _toolbox.ActivateEraser();
        };

        // Picking a shape reactivates shapes with the current pen style's colour and thickness
        // copied in.
        _shapeOptionsPanel.ShapeSelected += (_, shape) =>
        {
            _toolbox.Shapes.CurrentShape = shape;
            ActivateShapesWithPenSettings();
        };

        // HideToolbar stops the timer first, so one tick hides once and nothing restarts the
        // countdown until the next interaction.
        _idleTimer.Tick += (_, _) => HideToolbar();
        ToolbarBody.PreviewStylusDown += (_, e) =>
        {
            // HandleRevealTap consumes a stylus press on a hidden or just-revealed toolbar; any
            // other stylus press only restarts the idle countdown.
            if (!HandleRevealTap(e)) ResetIdleTimer();
        };

        // Keeps button highlights and open panels in step when the active tool changes from
        // elsewhere, such as the wheel or the host.
        _toolbox.ToolActivated += (_, _) => UpdateActiveVisual();
        _toolbox.Select.SelectionVisualChanged += (_, _) => UpdateActiveVisual();
        Loaded += (_, _) =>
        {
            // Dock to right edge, vertically centered
            var left = _overlayLayer.ActualWidth - ActualWidth - EdgeMargin;
            // Top is clamped to 0 below, so a toolbar taller than the overlay starts at the top
            // edge instead of above it. Example: a 1080 px overlay and a 400 px toolbar give top =
            // 340.
            var top = (_overlayLayer.ActualHeight - ActualHeight) / 2;
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, Math.Max(0, top));
            // Writes the measured geometry and body background to a diagnostic log; it has no
            // effect on layout.
            DiagnosticLogBuffer.Append("theme_diagnostic.log", $"PresentToolbar.Loaded left={left:F0} top={top:F0} w={ActualWidth:F0} h={ActualHeight:F0} " +
                $"overlayW={_overlayLayer.ActualWidth:F0} overlayH={_overlayLayer.ActualHeight:F0} " +
                $"bg={(ToolbarBody.Background as SolidColorBrush)?.Color.ToString() ?? ToolbarBody.Background?.ToString() ?? "null"}");
            // Starting the idle timer here makes the toolbar auto-hide 10 s after load if nobody
            // touches it.
            UpdateActiveVisual();
            ResetIdleTimer();
            UpdateToggleTabSide();
        };

        // Stylus, mouse and touch are each handled and marked handled; since WPF promotes stylus
        // and touch input to mouse events, one physical tap can reach more than one of these,
        // which HandleToggleTabTap debounces.
        ToolbarToggleTab.PreviewStylusDown += (_, e) => { e.Handled = true; HandleToggleTabTap("Stylus"); };
        ToolbarToggleTab.PreviewMouseDown += (_, e) => { e.Handled = true; HandleToggleTabTap("Mouse"); };
        ToolbarToggleTab.PreviewTouchDown += (_, e) => { e.Handled = true; HandleToggleTabTap("Touch"); };

        // These only log the pointer device; ShapesButton_Click does the work.
        ShapesButton.PreviewMouseDown += (_, _) => LogShapesButtonPointer("Mouse");
        ShapesButton.PreviewStylusDown += (_, _) => LogShapesButtonPointer("Stylus");
        ShapesButton.PreviewTouchDown += (_, _) => LogShapesButtonPointer("Touch");
    }

    private static void LogShapesButtonPointer(string device)
    {
        ToolbarFreezeDiagnosticLog.Log($"ShapesButton PreviewDown device={device} at={DateTime.UtcNow:HH:mm:ss.fff}");
    }

    private void HandleToggleTabTap(string device)
    {
        // Taps within 200 ms of the last accepted tab tap are dropped. Example: a stylus down at t
        // = 0 is accepted and a promoted mouse down at t = 15 ms is swallowed, so one tap does not
        // hide the toolbar and then show it again.
        var elapsed = DateTime.UtcNow - _toggleTabTapAt;
        if (elapsed < TimeSpan.FromMilliseconds(200))
        {
            ToolbarFreezeDiagnosticLog.Log($"ToolbarToggleTab tap SWALLOWED device={device} elapsedMs={elapsed.TotalMilliseconds:F0} at={DateTime.UtcNow:HH:mm:ss.fff}");
            return;
        }
        ToolbarFreezeDiagnosticLog.Log($"ToolbarToggleTab tap ACCEPTED device={device} elapsedMs={elapsed.TotalMilliseconds:F0} isHidden={_isHidden} at={DateTime.UtcNow:HH:mm:ss.fff}");
        // The timestamp moves only for accepted taps, so swallowed taps do not extend the window.
        _toggleTabTapAt = DateTime.UtcNow;
        ToggleToolbarFromTab();
    }

    private void ToggleToolbarFromTab()
    {
        // A hidden toolbar is shown through ResetIdleTimer, which also restarts the countdown; a
        // visible one hides with fromTap set, so the echo guard against an instant reveal applies.
        if (_isHidden)
        {
            ResetIdleTimer();
            return;
        }
        HideToolbar(fromTap: true);
    }

    private void UpdateToggleTabSide()
    {
        // When anchored to the right edge, tab peeks out from the toolbar's left side (just past it)
        // When anchored to the left edge, tab peeks out from the toolbar's right side
        if (_anchoredRight)
        {
            // The negative 18 px margin pushes the tab outside the toolbar's inner edge, the side
            // that faces the screen centre.
            ToolbarToggleTab.HorizontalAlignment = HorizontalAlignment.Left;
            ToolbarToggleTab.Margin = new Thickness(-18, 0, 0, 0);
            ToolbarToggleTab.CornerRadius = new CornerRadius(6, 0, 0, 6);
        }
        else
        {
            ToolbarToggleTab.HorizontalAlignment = HorizontalAlignment.Right;
            ToolbarToggleTab.Margin = new Thickness(0, 0, -18, 0);
            ToolbarToggleTab.CornerRadius = new CornerRadius(0, 6, 6, 0);
        }
        // The icon depends on both the anchor side and the hidden state, so it is refreshed
        // whenever the side changes.
        UpdateToggleTabIcon();
    }

    private void UpdateToggleTabIcon()
    {
        // When shown, the chevron points toward the anchored edge, the way a tap will slide the
        // toolbar; when hidden, it points back toward the screen.
        var anchoredIconWhenShown = _anchoredRight ? "ChevronRight" : "ChevronLeft";
        var anchoredIconWhenHidden = _anchoredRight ? "ChevronLeft" : "ChevronRight";
        ToolbarToggleTabIcon.Icon = _isHidden ? anchoredIconWhenHidden : anchoredIconWhenShown;
    }
    
    private void UpdateActiveVisual()
    {
        // The pen swatch shows the colour the pen would draw now, which is the inverted colour
        // when inversion is on.
        var displayStyleHex = GetActivePenStyleDisplayColor();
        PenColorSwatch.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(displayStyleHex));
        HighlighterColorSwatch.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(_toolbox.Highlighter.Color));

        var accent = (Brush)FindResource("AccentBrush");
        // The pen button counts as active for any of the three pen-style tools, matched by
        // reference against the toolbox instances.
        Highlight(PenButton, ReferenceEquals(_toolbox.ActiveTool, _toolbox.Pen) || ReferenceEquals(_toolbox.ActiveTool, _toolbox.BrushPen) || ReferenceEquals(_toolbox.ActiveTool, _toolbox.SmallTip), accent);
        Highlight(HighlighterButton, ReferenceEquals(_toolbox.ActiveTool, _toolbox.Highlighter), accent);
        Highlight(EraserButton, ReferenceEquals(_toolbox.ActiveTool, _toolbox.Eraser), accent);
        Highlight(AreaEraserButton, ReferenceEquals(_toolbox.ActiveTool, _toolbox.AreaEraser), accent);
        Highlight(SelectButton, ReferenceEquals(_toolbox.ActiveTool, _toolbox.Select), accent);
        Highlight(ShapesButton, ReferenceEquals(_toolbox.ActiveTool, _toolbox.Shapes), accent);
        Highlight(LassoSelectButton, ReferenceEquals(_toolbox.ActiveTool, _toolbox.LassoSelect), accent);
        // The lock button reflects _selectionLocked, which only SetSelectionLocked changes, not
        // the toolbox.
        Highlight(LockButton, _selectionLocked, accent);

        // Only visible panels are refreshed here; hidden panels get fresh state when they are
        // opened.
        if (_penOptionsPanel.Visibility == Visibility.Visible)
        {
            var settings = GetPenStyleSettings();
            _penOptionsPanel.SetState(settings.Color, settings.Thickness, _penStyle,
                glowOn: false, settings.InvertedColor, settings.InvertedThickness, settings.Invert);
        }
        if (_highlighterOptionsPanel.Visibility == Visibility.Visible)
            _highlighterOptionsPanel.SetState(_toolbox.Highlighter.Color, _toolbox.Highlighter.ThicknessPx, ToolType.Pen, _toolbox.Highlighter.GlowMode);
        if (_eraserOptionsPanel.Visibility == Visibility.Visible)
            _eraserOptionsPanel.SetState(_toolbox.Eraser.DiameterPx);
        if (_shapeOptionsPanel.Visibility == Visibility.Visible)
            _shapeOptionsPanel.SetState(_toolbox.Shapes.CurrentShape);
    }

    private static void Highlight(Button button, bool isActive, Brush accent)
    {
        button.BorderBrush = isActive ? accent : Brushes.Transparent;
        // An active button gets a 2 px accent border; an inactive one gets zero thickness as well
        // as a transparent brush.
        button.BorderThickness = new Thickness(isActive ? 2 : 0);
    }

    public void SetSelectionLocked(bool locked)
    {
        // An unchanged value skips the visual refresh.
        if (_selectionLocked == locked) return;
        _selectionLocked = locked;
        UpdateActiveVisual();
    }

    /// <summary>
    /// Returns the five pen settings of the tool chosen by _penStyle as one tuple, so callers treat
    /// all three styles the same way.
    /// </summary>
    private (string Color, double Thickness, string InvertedColor, double InvertedThickness, bool Invert) GetPenStyleSettings() => _penStyle switch
    {
        ToolType.BrushPen => (_toolbox.BrushPen.Color, _toolbox.BrushPen.ThicknessPx, _toolbox.BrushPen.InvertedColor, _toolbox.BrushPen.InvertedThicknessPx, _toolbox.BrushPen.IsInvertedActive),
        ToolType.SmallTip => (_toolbox.SmallTip.Color, _toolbox.SmallTip.ThicknessPx, _toolbox.SmallTip.InvertedColor, _toolbox.SmallTip.InvertedThicknessPx, _toolbox.SmallTip.IsInvertedActive),
        _ => (_toolbox.Pen.Color, _toolbox.Pen.ThicknessPx, _toolbox.Pen.InvertedColor, _toolbox.Pen.InvertedThicknessPx, _toolbox.Pen.IsInvertedActive),
    };

    private string GetActivePenStyleDisplayColor()
    {
        var settings = GetPenStyleSettings();
        // A null InvertedColor falls back to Color. Example: inversion on, InvertedColor null and
        // Color "#FF0000" gives "#FF0000".
        return settings.Invert ? settings.InvertedColor ?? settings.Color : settings.Color;
    }

    /// <summary>
    /// Each arm assigns to the chosen tool's property; the switch result is discarded, and the
    /// switch exists only so each arm can be an assignment expression.
    /// </summary>
    private void SetPenStyleColor(string hex) => _ = _penStyle switch
    {
        ToolType.BrushPen => _toolbox.BrushPen.Color = hex,
        ToolType.SmallTip => _toolbox.SmallTip.Color = hex,
        _ => _toolbox.Pen.Color = hex,
    };

    private void SetPenStyleThickness(double px) => _ = _penStyle switch
    {
        ToolType.BrushPen => _toolbox.BrushPen.ThicknessPx = px,
        ToolType.SmallTip => _toolbox.SmallTip.ThicknessPx = px,
        _ => _toolbox.Pen.ThicknessPx = px,
    };

    private void SetPenStyleInvertedColor(string hex) => _ = _penStyle switch
    {
        ToolType.BrushPen => _toolbox.BrushPen.InvertedColor = hex,
        ToolType.SmallTip => _toolbox.SmallTip.InvertedColor = hex,
        _ => _toolbox.Pen.InvertedColor = hex,
    };

    private void SetPenStyleInvertedThickness(double px) => _ = _penStyle switch
    {
        ToolType.BrushPen => _toolbox.BrushPen.InvertedThicknessPx = px,
        ToolType.SmallTip => _toolbox.SmallTip.InvertedThicknessPx = px,
        _ => _toolbox.Pen.InvertedThicknessPx = px,
    };

    private void SetActivePenStyleInverted(bool isInverted)
    {
        switch (_penStyle)
        {
            case ToolType.BrushPen:
                // LockInvertedColorIfUnset runs on the tool before inversion is switched on;
                // switching inversion off skips the call.
                if (isInverted) _toolbox.BrushPen.LockInvertedColorIfUnset();
                _toolbox.BrushPen.IsInvertedActive = isInverted;
                break;
            case ToolType.SmallTip:
                if (isInverted) _toolbox.SmallTip.LockInvertedColorIfUnset();
                _toolbox.SmallTip.IsInvertedActive = isInverted;
                break;
            default:
                if (isInverted) _toolbox.Pen.LockInvertedColorIfUnset();
                _toolbox.Pen.IsInvertedActive = isInverted;
                break;
        }
    }

    // === Pen button (toggle) ===
    private void PenButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Pen ActiveToolBefore=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        var wasActive = ReferenceEquals(_toolbox.ActiveTool, _toolbox.Pen) || ReferenceEquals(_toolbox.ActiveTool, _toolbox.BrushPen) || ReferenceEquals(_toolbox.ActiveTool, _toolbox.SmallTip);
        // Entering pen mode from another tool always starts with inversion off; clicking while a
        // pen style is already active keeps the current flag.
        if (!wasActive) SetActivePenStyleInverted(false);
        // The other panels close before activation, and the pen panel is left for the toggle below
        // to decide.
        ClosePanels(exceptPen: true);
        ActivateCurrentPenStyle();
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Pen ActiveToolAfter=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        // From another tool the button opens the panel; with a pen style already active it opens a
        // closed panel and closes an open one.
        if (!wasActive || _penOptionsPanel.Visibility != Visibility.Visible)
            OpenPenOptionsPanel();
        else
            ClosePenOptionsPanel();
        ResetIdleTimer();
    }

    private void ActivateCurrentPenStyle()
    {
        // Maps the chosen style to its toolbox activation; any other value activates the plain
        // pen.
        switch (_penStyle)
        {
            case ToolType.BrushPen:
                _toolbox.ActivateBrushPen();
                break;
            case ToolType.SmallTip:
                _toolbox.ActivateSmallTip();
                break;
            default:
                _toolbox.ActivatePen();
                break;
        }
    }

    /// <summary>
    /// Keeps an open pen options panel in sync with the current tool style after remote/API changes.
    /// </summary>
    public void RefreshOpenPenPanelIfNeeded()
    {
        if (_penOptionsPanel.Visibility != Visibility.Visible)
            return;

        var settings = GetPenStyleSettings();
        _penOptionsPanel.SetState(settings.Color, settings.Thickness, _penStyle,
            glowOn: false, settings.InvertedColor, settings.InvertedThickness, settings.Invert);
        UpdateActiveVisual();
    }

    private void OpenPenOptionsPanel()
    {
        var settings = GetPenStyleSettings();
        // State is pushed before the panel becomes visible, so it never appears with stale values.
        _penOptionsPanel.SetState(settings.Color, settings.Thickness, _penStyle,
            glowOn: false, settings.InvertedColor, settings.InvertedThickness, settings.Invert);
        _penOptionsPanel.Visibility = Visibility.Visible;
        // UpdateLayout forces measure and arrange, so the panel's ActualWidth and ActualHeight are
        // real before it is positioned; a panel that was collapsed reports zero.
        _penOptionsPanel.UpdateLayout();
        PositionPanelNextToToolbar(_penOptionsPanel);
    }
    /// <summary>
    /// Collapsing keeps the panel on the overlay so it can be reused.
    /// </summary>
    private void ClosePenOptionsPanel() => _penOptionsPanel.Visibility = Visibility.Collapsed;

    // === Highlighter button (toggle) ===
    private void HighlighterButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Highlighter ActiveToolBefore=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        var wasActive = ReferenceEquals(_toolbox.ActiveTool, _toolbox.Highlighter);
        ClosePanels(exceptHighlighter: true);
        _toolbox.ActivateHighlighter();
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Highlighter ActiveToolAfter=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        // The same toggle rule as the pen button: a different previous tool or a closed panel
        // opens it, otherwise it closes.
        if (!wasActive || _highlighterOptionsPanel.Visibility != Visibility.Visible)
            OpenHighlighterOptionsPanel();
        else
            CloseHighlighterOptionsPanel();
        ResetIdleTimer();
    }
    private void OpenHighlighterOptionsPanel()
    {
        _highlighterOptionsPanel.SetState(_toolbox.Highlighter.Color, _toolbox.Highlighter.ThicknessPx, ToolType.Pen, _toolbox.Highlighter.GlowMode);
        _highlighterOptionsPanel.Visibility = Visibility.Visible;
        _highlighterOptionsPanel.UpdateLayout();
        PositionPanelNextToToolbar(_highlighterOptionsPanel);
    }
    private void CloseHighlighterOptionsPanel() => _highlighterOptionsPanel.Visibility = Visibility.Collapsed;

    // === Eraser button (toggle) ===
    private void EraserButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Eraser ActiveToolBefore=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        var wasActive = ReferenceEquals(_toolbox.ActiveTool, _toolbox.Eraser);
        ClosePanels(exceptEraser: true);
        _toolbox.ActivateEraser();
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Eraser ActiveToolAfter=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        if (!wasActive || _eraserOptionsPanel.Visibility != Visibility.Visible)
            OpenEraserOptionsPanel();
        else
            CloseEraserOptionsPanel();
        ResetIdleTimer();
    }
    private void OpenEraserOptionsPanel()
    {
        _eraserOptionsPanel.SetState(_toolbox.Eraser.DiameterPx);
        _eraserOptionsPanel.Visibility = Visibility.Visible;
        _eraserOptionsPanel.UpdateLayout();
        PositionPanelNextToToolbar(_eraserOptionsPanel);
    }
    private void CloseEraserOptionsPanel() => _eraserOptionsPanel.Visibility = Visibility.Collapsed;

    // === Shapes button (toggle) ===
    private void ShapesButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log($"ButtonClick=Shapes ActiveToolBefore={_toolbox.ActiveTool?.GetType().Name ?? "null"} at={DateTime.UtcNow:HH:mm:ss.fff}");
        var wasActive = ReferenceEquals(_toolbox.ActiveTool, _toolbox.Shapes);
        ClosePanels(exceptShapes: true);
        ActivateShapesWithPenSettings();
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Shapes ActiveToolAfter=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        if (!wasActive || _shapeOptionsPanel.Visibility != Visibility.Visible)
            OpenShapeOptionsPanel();
        else
            CloseShapeOptionsPanel();
        ResetIdleTimer();
    }

    private void ActivateShapesWithPenSettings()
    {
        // Shapes take the current pen style's normal colour and thickness, not its inverted
        // values, each time shapes are activated.
        var settings = GetPenStyleSettings();
        _toolbox.Shapes.Color = settings.Color;
        _toolbox.Shapes.ThicknessPx = settings.Thickness;
        _toolbox.ActivateShapes();
    }
    private void OpenShapeOptionsPanel()
    {
        _shapeOptionsPanel.SetState(_toolbox.Shapes.CurrentShape);
        _shapeOptionsPanel.Visibility = Visibility.Visible;
        _shapeOptionsPanel.UpdateLayout();
        PositionPanelNextToToolbar(_shapeOptionsPanel);
    }
    private void CloseShapeOptionsPanel() => _shapeOptionsPanel.Visibility = Visibility.Collapsed;

    // === Wheel API ===
    public void OpenToolFromWheel(ToolType tool, System.Windows.Point wheelCenter, double wheelRadius)
    {
        // Each tool case activates the tool and opens its panel, which places it next to the
        // toolbar, and then moves it beside the wheel, so the second placement wins. Select and
        // lasso have no panel and only close the others.
        switch (tool)
        {
            case ToolType.Pen:
            case ToolType.BrushPen:
                // The wheel's choice becomes the pen style used by later pen button clicks.
                _penStyle = tool;
                ClosePanels(exceptPen: true);
                ActivateCurrentPenStyle();
                OpenPenOptionsPanel();
                PositionPanelNearWheel(_penOptionsPanel, wheelCenter, wheelRadius);
                break;
            case ToolType.Highlighter:
                ClosePanels(exceptHighlighter: true);
                _toolbox.ActivateHighlighter();
                OpenHighlighterOptionsPanel();
                PositionPanelNearWheel(_highlighterOptionsPanel, wheelCenter, wheelRadius);
                break;
            case ToolType.Eraser:
                ClosePanels(exceptEraser: true);
                _toolbox.ActivateEraser();
                OpenEraserOptionsPanel();
                PositionPanelNearWheel(_eraserOptionsPanel, wheelCenter, wheelRadius);
                break;
            case ToolType.Shapes:
                ClosePanels(exceptShapes: true);
                ActivateShapesWithPenSettings();
                OpenShapeOptionsPanel();
                PositionPanelNearWheel(_shapeOptionsPanel, wheelCenter, wheelRadius);
                break;
            case ToolType.Select:
                ClosePanels();
                _toolbox.ActivateSelect();
                break;
            case ToolType.LassoSelect:
                ClosePanels();
                _toolbox.ActivateLassoSelect();
                break;
        }
        // This runs for every value, including tools with no case above.
        UpdateActiveVisual();
        ResetIdleTimer();
    }

    public void SetPenColorFromWheel(string hex)
    {
        SetPenStyleColor(hex);
        ActivateCurrentPenStyle();
        UpdateActiveVisual();
        ResetIdleTimer();
    }

    public void PickCustomPenColorFromWheel()
    {
        // A null result leaves the colour unchanged; otherwise the pick takes the same path as a
        // wheel colour swatch.
        var picked = PenOptionsPanel.TryPickCustomColor(Window.GetWindow(this), GetPenStyleSettings().Color);
        if (picked is not null)
            SetPenColorFromWheel(picked);
    }

    public void SelectPenStyle(ToolType style)
    {
        // Changes the style without touching panels or the idle timer.
        _penStyle = style;
        ActivateCurrentPenStyle();
        UpdateActiveVisual();
    }

    private void PositionPanelNearWheel(FrameworkElement panel, System.Windows.Point wheelCenter, double wheelRadius)
    {
        var overlayW = _overlayLayer.ActualWidth;
        var overlayH = _overlayLayer.ActualHeight;
        // Max keeps the bound at 0 or more when the panel is larger than the overlay, since
        // Math.Clamp throws if max is below min.
        var maxLeft = Math.Max(0, overlayW - panel.ActualWidth);
        var maxTop = Math.Max(0, overlayH - panel.ActualHeight);

        // Placement is tried in order: centred above the wheel, then centred below it, then beside
        // it on the side with more horizontal room. Example: a wheel at (500, 150) with radius
        // 100, a 240×200 panel and a 1920×1080 overlay give above = 150 - 100 - 12 - 200 = -162,
        // which fails, and below = 262 with 262 + 200 ≤ 1080, so top = 262 and left = 500 - 120 =
        // 380.
        var above = wheelCenter.Y - wheelRadius - PanelGap - panel.ActualHeight;
        var below = wheelCenter.Y + wheelRadius + PanelGap;
        double left, top;

        if (above >= 0)
        {
            left = wheelCenter.X - panel.ActualWidth / 2;
            top = above;
        }
        else if (below + panel.ActualHeight <= overlayH)
        {
            left = wheelCenter.X - panel.ActualWidth / 2;
            top = below;
        }
        else
        {
            // Pick the side with more room
            var rightRoom = overlayW - (wheelCenter.X + wheelRadius);
            var leftRoom = wheelCenter.X - wheelRadius;
            // Ties go to the right side; the panel is then centred vertically on the wheel.
            left = rightRoom >= leftRoom
                ? wheelCenter.X + wheelRadius + PanelGap
                : wheelCenter.X - wheelRadius - PanelGap - panel.ActualWidth;
            top = wheelCenter.Y - panel.ActualHeight / 2;
        }

        // Whichever branch was taken, the final position is clamped so the panel stays inside the
        // overlay.
        Canvas.SetLeft(panel, Math.Clamp(left, 0, maxLeft));
        Canvas.SetTop(panel, Math.Clamp(top, 0, maxTop));
    }

    private void PositionPanelNextToToolbar(FrameworkElement panel)
    {
        var toolbarLeft = Canvas.GetLeft(this);
        var toolbarTop = Canvas.GetTop(this);
        // A right-anchored toolbar gets its panel on its left, toward the screen centre, and a
        // left-anchored one on its right. Example: a toolbar at left 1844 and a 300 px panel give
        // 1844 - 300 - 12 = 1532; the panel's top aligns with the toolbar's top.
        var left = _anchoredRight
            ? toolbarLeft - panel.ActualWidth - PanelGap
            : toolbarLeft + ActualWidth + PanelGap;
        var maxLeft = Math.Max(0, _overlayLayer.ActualWidth - panel.ActualWidth);
        var maxTop = Math.Max(0, _overlayLayer.ActualHeight - panel.ActualHeight);
        Canvas.SetLeft(panel, Math.Clamp(left, 0, maxLeft));
        Canvas.SetTop(panel, Math.Clamp(toolbarTop, 0, maxTop));
    }

    /// <summary>
    /// Raised on every ClosePanels call, even when nothing was open and even from the variants that
    /// keep one panel open.
    /// </summary>
    public event EventHandler? PanelsClosing;

    /// <summary>Closes all tool option panels (pen, shapes, eraser, …) without deactivating the current tool.</summary>
    public void CloseAllPanels() => ClosePanels();

    /// <summary>
    /// Each flag keeps one panel open, and with no flags all four close; the timer picker is not
    /// closed here.
    /// </summary>
    private void ClosePanels(bool exceptPen = false, bool exceptHighlighter = false, bool exceptEraser = false, bool exceptShapes = false)
    {
        if (!exceptPen) ClosePenOptionsPanel();
        if (!exceptHighlighter) CloseHighlighterOptionsPanel();
        if (!exceptEraser) CloseEraserOptionsPanel();
        if (!exceptShapes) CloseShapeOptionsPanel();
        PanelsClosing?.Invoke(this, EventArgs.Empty);
    }

    // === One-shot buttons ===
    private void AreaEraserButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=AreaEraser ActiveToolBefore=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        ClosePanels();
        // A one-shot tool with no options panel, so all panels close.
        _toolbox.ActivateAreaEraser();
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=AreaEraser ActiveToolAfter=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        ResetIdleTimer();
    }

    public event EventHandler? LockToggleRequested;
    private void LockButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Lock");
        ClosePanels();
        // The host decides the new lock state and reports it back through SetSelectionLocked; the
        // redraw here uses whatever _selectionLocked holds at that moment.
        LockToggleRequested?.Invoke(this, EventArgs.Empty);
        UpdateActiveVisual();
        ResetIdleTimer();
    }

    public event EventHandler? DeleteElementRequested;
    private void DeleteElementButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=DeleteElement");
        ClosePanels();
        DeleteElementRequested?.Invoke(this, EventArgs.Empty);
        ResetIdleTimer();
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Select ActiveToolBefore=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        ClosePanels();
        _toolbox.ActivateSelect();
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Select ActiveToolAfter=" + (_toolbox.ActiveTool?.GetType().Name ?? "null"));
        ResetIdleTimer();
    }
    private void LassoSelectButton_Click(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        _toolbox.ActivateLassoSelect();
        ResetIdleTimer();
    }

    public event EventHandler? UndoRequested;
    public event EventHandler? RedoRequested;
    public event EventHandler? CalibrateAutoDetectRequested;

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Undo");
        ClosePanels();
        UndoRequested?.Invoke(this, EventArgs.Empty);
        ResetIdleTimer();
    }
    private void RedoButton_Click(object sender, RoutedEventArgs e)
    {
        ToolbarFreezeDiagnosticLog.Log("ButtonClick=Redo");
        ClosePanels();
        RedoRequested?.Invoke(this, EventArgs.Empty);
        ResetIdleTimer();
    }

    private void TimerButton_Click(object sender, RoutedEventArgs e)
    {
        // The option panels close on any timer button press, even while the timer is running.
        ClosePanels();
        if (_timerWidget.IsRunning)
        {
            // No picker while running
            ResetIdleTimer();
            return;
        }
        // The button toggles the picker; opening measures it with UpdateLayout and places it by
        // the same rule as PositionPanelNextToToolbar.
        if (_timerWidget.IsPickerOpen)
        {
            _timerWidget.ClosePicker();
        }
        else
        {
            _timerWidget.OpenPicker();
            _timerWidget.UpdateLayout();
            // Position next to the toolbar (mirrors other panel placement)
            var toolbarLeft = Canvas.GetLeft(this);
            var toolbarTop = Canvas.GetTop(this);
            var left = _anchoredRight ? toolbarLeft - _timerWidget.ActualWidth - PanelGap : toolbarLeft + ActualWidth + PanelGap;
            var maxLeft = Math.Max(0, _overlayLayer.ActualWidth - _timerWidget.ActualWidth);
            var maxTop = Math.Max(0, _overlayLayer.ActualHeight - _timerWidget.ActualHeight);
            Canvas.SetLeft(_timerWidget, Math.Clamp(left, 0, maxLeft));
            Canvas.SetTop(_timerWidget, Math.Clamp(toolbarTop, 0, maxTop));
        }
        ResetIdleTimer();
    }

    // === Drag (grip handle) ===
    private void GripHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clears the snap animation, which otherwise holds Canvas.Left and would override the
        // values SetLeft writes during the drag. The snapped value is kept as the base value
        // first, since clearing reverts Canvas.Left to the previous drop position.
        Canvas.SetLeft(this, Canvas.GetLeft(this));
        BeginAnimation(Canvas.LeftProperty, null);
        ClosePanels();
        _isDragging = true;
        // The start pointer and start position are stored, so each move sets the position from the
        // total offset instead of adding up small deltas.
        _dragStartPointerPos = e.GetPosition(_overlayLayer);
        _dragStartLeft = Canvas.GetLeft(this);
        _dragStartTop = Canvas.GetTop(this);
        // Capturing the mouse on the grip keeps move and up events coming when a fast drag leaves
        // the grip.
        GripHandle.CaptureMouse();
        ResetIdleTimer();
        // Marking the press handled keeps it from reaching other handlers on the toolbar.
        e.Handled = true;
    }

    private void GripHandle_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        var currentPointerPos = e.GetPosition(_overlayLayer);
        var dx = currentPointerPos.X - _dragStartPointerPos.X;
        var dy = currentPointerPos.Y - _dragStartPointerPos.Y;
        var newLeft = _dragStartLeft + dx;
        // Only top is clamped during the drag; left can go past the overlay edges until the
        // release snaps it back.
        var newTop = _dragStartTop + dy;
        Canvas.SetLeft(this, newLeft);
        Canvas.SetTop(this, ClampTop(newTop));
    }

    private void GripHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;
        _isDragging = false;
        // ReleaseMouseCapture raises LostMouseCapture, but _isDragging is already false by then,
        // so that handler returns without snapping a second time.
        GripHandle.ReleaseMouseCapture();
        SnapToNearestEdge();
        ResetIdleTimer();
    }

    /// <summary>
    /// Capture can be lost without a button-up (for example on focus change). This still ends the
    /// drag and snaps, so the toolbar is never left floating mid-screen, and restarts the idle
    /// timer, which a tick during the drag left stopped.
    /// </summary>
    private void GripHandle_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        _isDragging = false;
        SnapToNearestEdge();
        ResetIdleTimer();
    }

    private double ClampTop(double top)
    {
        // Max keeps the upper bound at 0 or more when the toolbar is taller than the overlay,
        // since Math.Clamp throws if max is below min.
        return Math.Clamp(top, 0, Math.Max(0, _overlayLayer.ActualHeight - ActualHeight));
    }

    private void SnapToNearestEdge()
    {
        var overlayWidth = _overlayLayer.ActualWidth;
        var toolbarCenterX = Canvas.GetLeft(this) + ActualWidth / 2;
        // The side is chosen by the toolbar's centre. Example: a 1920 px overlay and a 60 px
        // toolbar at left 900 give a centre of 930, which is not past 960, so it snaps left to 16.
        _anchoredRight = toolbarCenterX > overlayWidth / 2;
        var targetLeft = _anchoredRight
            ? overlayWidth - ActualWidth - EdgeMargin
            : EdgeMargin;
        // The animation keeps holding Canvas.Left after it ends; the grip press handler clears it
        // before the next drag.
        BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(targetLeft, AnimationDuration));
        // The anchor is updated before the tab is redrawn, so the tab, later panels and hiding all
        // follow the new side.
        UpdateToggleTabSide();
    }

    // === Auto-hide ===
    private void ToolbarBody_MouseEnter(object sender, MouseEventArgs e)
    {
        // Hovering a hidden toolbar does not reveal it; only a tap does.
        if (!_isHidden) ResetIdleTimer();
    }
    private void ToolbarBody_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse presses on the body go through the same reveal check as stylus presses.
        if (HandleRevealTap(e)) return;
        ResetIdleTimer();
    }

    /// <summary>When hidden, a tap reveals the toolbar. Returns true if the tap was consumed.</summary>
    private bool HandleRevealTap(RoutedEventArgs e)
    {
        if (_isHidden)
        {
            // Within 250 ms of a tap-initiated hide, presses that reach the hidden body are
            // swallowed without revealing it.
            if (DateTime.UtcNow - _lastHideAt < TimeSpan.FromMilliseconds(250))
            {
                // Swallow the delayed echo of the hide-tap so buttons underneath aren't activated
                ToolbarFreezeDiagnosticLog.Log($"ToolbarAutoHide reveal tap SWALLOWED (ToolbarBody, too soon after hide, elapsedMs={(DateTime.UtcNow - _lastHideAt).TotalMilliseconds:F0})");
                e.Handled = true;
                return true;
            }
            _revealTapAt = DateTime.UtcNow;
            ToolbarFreezeDiagnosticLog.Log("ToolbarAutoHide reveal tap");
            ResetIdleTimer();
            e.Handled = true;
            return true;
        }
        // For 400 ms after a reveal, presses on the shown toolbar are still consumed, so the same
        // tap cannot also press a button that slid under the pointer.
        if ((DateTime.UtcNow - _revealTapAt) < TimeSpan.FromMilliseconds(400))
        {
            e.Handled = true;
            return true;
        }
        return false;
    }
    private void ResetIdleTimer()
    {
        // Stop followed by Start makes the 10 s countdown begin again from this interaction.
        _idleTimer.Stop();
        if (_isHidden) ShowToolbar();
        _idleTimer.Start();
    }

    public bool IsChromeHidden => _isHidden;

    public void SetChromeHidden(bool hide)
    {
        // Hiding through this API passes fromTap false, so _lastHideAt stays unchanged and no echo
        // guard applies to the next reveal.
        if (hide) HideToolbar(false);
        else ResetIdleTimer();
    }

    private void HideToolbar(bool fromTap = false)
    {
        _idleTimer.Stop();
        // During a drag the hide is skipped, but the timer stays stopped; the drag end handlers
        // restart it.
        if (_isDragging) return;
        // Panels and the timer picker close before the slide, so nothing is left floating apart
        // from the hidden toolbar.
        ClosePanels();
        _timerWidget.ClosePicker();
        _isHidden = true;
        if (fromTap)
            _lastHideAt = DateTime.UtcNow;
        ToolbarFreezeDiagnosticLog.Log("ToolbarAutoHide HIDE");
        var currentLeft = Canvas.GetLeft(this);
        // Canvas.Left is NaN until the Loaded handler places the toolbar; in that case the hide is
        // abandoned and the countdown restarts.
        if (double.IsNaN(currentLeft))
        {
            _idleTimer.Start();
            _isHidden = false;
            return;
        }
        // The offset moves the toolbar's inner edge to PeekWidth from the anchored edge. Example:
        // a 1920 px overlay and a 60 px toolbar at 1844 give 1920 - 6 - 1844 = 70, spanning 1914
        // to 1974 with 6 px visible. Left-anchored at 16, it gives 6 - 60 - 16 = -70, leaving 0 to
        // 6 visible.
        double hideOffset = _anchoredRight
            ? _overlayLayer.ActualWidth - PeekWidth - currentLeft
            : PeekWidth - ActualWidth - currentLeft;
        // The slide runs on a TranslateTransform, so Canvas.Left keeps the docked value, and
        // ShowToolbar returns to it by animating the offset to 0.
        HideTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(hideOffset, AnimationDuration));
        ToolbarBody.BeginAnimation(OpacityProperty, new DoubleAnimation(HiddenOpacity, AnimationDuration));
        ShowRevealShield();
        UpdateToggleTabIcon();
    }

    private void ShowRevealShield()
    {
        if (_revealShield is null)
        {
            // The transparent background makes the empty border hit-testable, so taps on the strip
            // land on it.
            _revealShield = new Border { Background = Brushes.Transparent, Visibility = Visibility.Collapsed };
            _overlayLayer.Children.Add(_revealShield);
            // Z-index 65 places the shield below the timer widget and the option panels.
            Panel.SetZIndex(_revealShield, 65);
            _revealShield.PreviewMouseDown += (_, e) => { e.Handled = true; RevealFromShield(); };
            _revealShield.PreviewStylusDown += (_, e) => { e.Handled = true; RevealFromShield(); };
            _revealShield.PreviewTouchDown += (_, e) => { e.Handled = true; RevealFromShield(); };
        }

        // The shield is sized and placed again on each hide, since its height and top follow the
        // toolbar and it goes to whichever edge the toolbar is anchored to.
        _revealShield.Width = RevealShieldWidth;
        // The shield is at least 48 px tall, so it stays tappable even when the toolbar's measured
        // height is smaller.
        _revealShield.Height = Math.Max(48, ActualHeight);
        Canvas.SetTop(_revealShield, Canvas.GetTop(this));
        Canvas.SetLeft(_revealShield, _anchoredRight ? _overlayLayer.ActualWidth - RevealShieldWidth : 0);
        _revealShield.Visibility = Visibility.Visible;
    }

    private void RevealFromShield()
    {
        // A press after the toolbar is already shown does nothing here.
        if (!_isHidden) return;
        // Taps within 250 ms of a tap-initiated hide count as that tap's own echo and are ignored.
        if (DateTime.UtcNow - _lastHideAt < TimeSpan.FromMilliseconds(250))
        {
            ToolbarFreezeDiagnosticLog.Log("ToolbarAutoHide reveal tap SWALLOWED (too soon after hide, elapsedMs=" +
                (DateTime.UtcNow - _lastHideAt).TotalMilliseconds.ToString("F0") + ")");
            return;
        }
        _revealTapAt = DateTime.UtcNow;
        ToolbarFreezeDiagnosticLog.Log("ToolbarAutoHide reveal tap");
        ResetIdleTimer();
        // A one-shot 350 ms timer collapses the shield after a reveal, so the rest of the tap
        // lands on the shield and not on what lies under the strip; ShowToolbar keeps it up for
        // the same 350 ms.
        var collapse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        collapse.Tick += (_, _) =>
        {
            collapse.Stop();
            // If the toolbar has hidden again by then, the shield stays visible for the new hidden
            // state.
            if (_revealShield is not null && !_isHidden)
                _revealShield.Visibility = Visibility.Collapsed;
        };
        collapse.Start();
    }

    private void ShowToolbar()
    {
        _isHidden = false;
        ToolbarFreezeDiagnosticLog.Log("ToolbarAutoHide SHOW");
        HideTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, AnimationDuration));
        // 0.95 is the fully shown opacity, paired with HiddenOpacity for the hidden state.
        ToolbarBody.BeginAnimation(OpacityProperty, new DoubleAnimation(0.95, AnimationDuration));
        UpdateToggleTabIcon();
        // After a reveal tap the shield stays up for 350 ms and RevealFromShield collapses it;
        // shows from other interactions collapse it at once.
        if (_revealShield is not null && (DateTime.UtcNow - _revealTapAt) >= TimeSpan.FromMilliseconds(350))
            _revealShield.Visibility = Visibility.Collapsed;
    }

    public void StopTimers()
    {
        // Stops both the idle countdown and the widget's timers, so no tick hides the toolbar
        // after the host calls this.
        _idleTimer.Stop();
        _timerWidget.StopAll();
    }
}
