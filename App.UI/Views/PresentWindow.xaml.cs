/*
 * Runs a full-screen, topmost slideshow that shows one slide at a time and animates between
 * slides. Two content slots take turns: each slide change builds a fresh SlideCanvas in the
 * standby slot and plays a transition. Cleanup then runs from the transition's callback or from a
 * backup timer, and the slots swap roles. Floating controls are stacked on OverlayLayer by
 * z-index: toolbar, zoom and slide-action sidebars, fill-colour panel, radial wheel and its
 * launcher. Each is wired to the view model and to whichever canvas is current when it fires.
 * Touch tracking opens the wheel on a two-finger tap, the left sidebars hide after idle time, and
 * keys handle navigation, typed slide numbers, undo/redo and exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Annotation;
using App.Core;
using App.Core.Models;
using App.Core.Services;
using App.Presentation;
using App.UI.Controls;
using App.UI.Dialogs;
using App.UI.ViewModels;
using Microsoft.Win32;

namespace App.UI.Views;

public partial class PresentWindow : Window
{
    /// <summary>
    /// Duration handed to TransitionPlayer.Play; the 550 ms safety timer below sits 150 ms past it,
    /// so the timer only acts when the normal completion is late or lost.
    /// </summary>
    private const int TransitionDurationMs = 400;
    private readonly PresentViewModel _viewModel;
    private readonly AnnotationToolbox _annotationToolbox = new();
    private readonly PresentToolbar _toolbar;
    private readonly SlideActionsSidebar _slideSidebar;
    /// <summary>
    /// Digits typed so far for the "go to slide" prompt, read on Enter as a 1-based slide number;
    /// emptied by Enter, Escape and the navigation keys.
    /// </summary>
    private string _goToSlideBuffer = "";
    /// <summary>
    /// The slot whose canvas is on screen; it trades places with _standbySlot on every slide
    /// change, so read it at event time rather than caching its content.
    /// </summary>
    private ContentControl _currentSlot;
    private ContentControl _standbySlot;
    /// <summary>
    /// Set for the length of a slide transition; while set, arrow, page and Home keys, Enter
    /// navigation and filmstrip selection do nothing.
    /// </summary>
    private bool _transitionInProgress;
    private DispatcherTimer? _transitionSafetyTimer;
    private readonly RadialWheel _radialWheel = new();
    private readonly RadialLauncher _radialLauncher;
    /// <summary>
    /// Maps each touch device id to where that touch went down; move events compare against this
    /// start point, and up or leave events remove the entry.
    /// </summary>
    private readonly Dictionary<int, Point> _activeTouches = new();
    /// <summary>
    /// True from the moment exactly two touches are down until the last of them lifts; only then
    /// can a two-finger tap open the wheel.
    /// </summary>
    private bool _twoFingerCandidate;
    /// <summary>
    /// Set once the pending two-finger gesture is ruled out (touch on overlay UI, a third finger,
    /// or movement); reset when all fingers lift.
    /// </summary>
    private bool _twoFingerCancelled;
    /// <summary>
    /// Centre between the two touch-down points, used as the wheel position if the tap succeeds.
    /// </summary>
    private Point _twoFingerMidpoint;
    private DateTime _twoFingerDownTime;
    private DispatcherTimer? _sidebarIdleTimer;
    /// <summary>
    /// Both delegates are assigned in SetUpSidebarAutoHide and close over that method's local
    /// hidden flag, giving the rest of the class read and write access to it.
    /// </summary>
    private Func<bool>? _sidebarsHidden;
    private Action<bool, bool>? _setSidebarsHidden;
    private bool _slideFilmstripOpen;
    private Border? _sidebarToggleButton;
    private AppIcon? _sidebarToggleIcon;

    /// <summary>
    /// Builds the overlay UI, hooks it to the view model, settings and input events, and defers the
    /// first slide until Loaded.
    /// </summary>
    public PresentWindow(PresentViewModel viewModel, AppSettings settings, IAppSettingsService settingsService)
    {
        InitializeComponent();

        // Covers the primary screen's full bounds from its top-left corner and stays above other
        // windows.
        WindowState = WindowState.Normal;
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        Topmost = true;
        SizeChanged += (_, e) =>
        {
            DiagnosticLogBuffer.Append("zoom_diagnostic.log",
                $"PresentWindow SizeChanged from=({e.PreviousSize.Width:F0}x{e.PreviousSize.Height:F0}) " +
                $"to=({e.NewSize.Width:F0}x{e.NewSize.Height:F0})");
        };

        _viewModel = viewModel;
        DataContext = viewModel;
        // IncomingSlot starts as the visible slot; the roles then alternate on each transition.
        _currentSlot = IncomingSlot;
        _standbySlot = OutgoingSlot;

        // This handler is subscribed before the sidebar-refresh handler further down, so for each
        // SlideChanged the new canvas is built first and the sidebar state updated after.
        _viewModel.SlideChanged += OnSlideChanged;
        _viewModel.RevealStepChanged += OnRevealStepChanged;
        _viewModel.ExitRequested += (_, _) => HandleExitRequested();

        // A threshold saved from a previous calibration wins; otherwise 100 is used.
        PenAutoDetectClassifier.Threshold = settings.PenAutoDetectFlipTipHidWidthThreshold ?? 100;

        var toolbar = new PresentToolbar(_annotationToolbox, OverlayLayer);
        _toolbar = toolbar;
        OverlayLayer.Children.Add(toolbar);
        // Z-order on OverlayLayer: toolbar and sidebars 60, toggle handle 64, wake shield 65,
        // launcher 70, fill panel 100, wheel 120, calibration overlay 200.
        Panel.SetZIndex(toolbar, 60);

        var zoomSidebar = new ZoomSidebar();
        OverlayLayer.Children.Add(zoomSidebar);
        Panel.SetZIndex(zoomSidebar, 60);
        // Zoom buttons act on whatever canvas is current at click time and do nothing if the slot
        // holds something other than a SlideCanvas.
        zoomSidebar.ZoomInRequested += (_, _) => (_currentSlot.Content as SlideCanvas)?.StepZoomIn();
        zoomSidebar.ZoomOutRequested += (_, _) => (_currentSlot.Content as SlideCanvas)?.StepZoomOut();
        zoomSidebar.ResetZoomRequested += (_, _) => (_currentSlot.Content as SlideCanvas)?.ResetZoomView();

        var slideSidebar = new SlideActionsSidebar();
        _slideSidebar = slideSidebar;
        OverlayLayer.Children.Add(slideSidebar);
        Panel.SetZIndex(slideSidebar, 60);
        // Add/modify/delete availability depends on the slide, so this is set here for the first
        // slide and refreshed in the SlideChanged handler.
        slideSidebar.SetSlideCapabilities(
            _viewModel.CanModifyCurrentSlide,
            _viewModel.CanDeleteCurrentSlide);
        SlideFilmstripControl.SetCurrentSlide(_viewModel.CurrentSlide);
        // Created hidden; nearly every sidebar and wheel action collapses it first, so it closes
        // as soon as another action is chosen.
        var fillColorPanel = new FillColorPanel { Visibility = Visibility.Collapsed };
        OverlayLayer.Children.Add(fillColorPanel);
        Panel.SetZIndex(fillColorPanel, 100);

        slideSidebar.AddSlideRequested += (_, _) =>
        {
            fillColorPanel.Visibility = Visibility.Collapsed;
            ToolbarFreezeDiagnosticLog.Log(
                $"AddSlideButton BEFORE slidesCount={_viewModel.Slides.Count} at={DateTime.UtcNow:HH:mm:ss.fff}");
            _viewModel.InsertBlankSlideAfterCurrent();
            ToolbarFreezeDiagnosticLog.Log(
                $"AddSlideButton AFTER slidesCount={_viewModel.Slides.Count} at={DateTime.UtcNow:HH:mm:ss.fff}");
        };
        slideSidebar.DeleteSlideRequested += (_, _) =>
        {
            fillColorPanel.Visibility = Visibility.Collapsed;
            _viewModel.DeleteCurrentSlide();
        };
        // Shows a file picker. A chosen file is placed on the current slide, recorded for undo and
        // selected with the select tool. GIFs also start playing.
        slideSidebar.InsertImageRequested += (_, _) =>
        {
            fillColorPanel.Visibility = Visibility.Collapsed;
            var dialog = new OpenFileDialog
            {
                Title = "Insert Image, Video, or GIF",
                Filter = "Media (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.mp4;*.mov;*.avi;*.wmv;*.mkv)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.mp4;*.mov;*.avi;*.wmv;*.mkv"
            };
            // Cancelling the dialog (false or null) ends here with nothing changed.
            if (dialog.ShowDialog(this) != true) return;

            // A null result means nothing was inserted; err may also be null, in which case no
            // message is shown.
            var inserted = _viewModel.InsertMediaOnCurrentSlide(dialog.FileName, out var err);
            if (inserted is null)
            {
                if (err != null)
                    CenteredMessageBox.Show(this, err, "Insert Media", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var slide = _viewModel.CurrentSlide;
            if (slide != null)
                _annotationToolbox.UndoManager.PushInsertElement(slide.Id, inserted);
            // The select tool is activated first, then the current canvas is asked to arrange the
            // new element.
            _annotationToolbox.ActivateSelect();
            if (_currentSlot.Content is SlideCanvas sc)
                sc.ArrangeElement(inserted);
            if (inserted.Kind == ElementKind.Gif)
                (_currentSlot.Content as SlideCanvas)?.PlayLiveInsertedGif(inserted);
        };
        slideSidebar.InsertFromAssetLibraryRequested += (_, _) =>
        {
            fillColorPanel.Visibility = Visibility.Collapsed;
            _viewModel.ShowAssetLibraryCommand.Execute(null);
        };
        // Same steps as the file-picker path, but the asset library panel is hidden first; kept in
        // a variable so the Closed handler can unsubscribe it from the view model's asset library.
        EventHandler<string> onAssetChosen = (_, filePath) =>
        {
            _viewModel.HideAssetLibraryCommand.Execute(null);
            var inserted = _viewModel.InsertMediaOnCurrentSlide(filePath, out var err);
            if (inserted is null)
            {
                if (err != null)
                    CenteredMessageBox.Show(this, err, "Insert Media", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var slide = _viewModel.CurrentSlide;
            if (slide != null)
                _annotationToolbox.UndoManager.PushInsertElement(slide.Id, inserted);
            _annotationToolbox.ActivateSelect();
            if (_currentSlot.Content is SlideCanvas sc)
                sc.ArrangeElement(inserted);
            if (inserted.Kind == ElementKind.Gif)
                (_currentSlot.Content as SlideCanvas)?.PlayLiveInsertedGif(inserted);
        };
        _viewModel.AssetLibrary.AssetChosen += onAssetChosen;
        // The sidebar and the radial wheel offer the same three layout actions and share one
        // handler each.
        slideSidebar.MoveContentRequested += (_, _) => RequestMoveContent(fillColorPanel);
        slideSidebar.ResetLayoutRequested += (_, _) => RequestResetLayout(fillColorPanel);
        slideSidebar.RestoreOriginalRequested += (_, _) => RequestRestoreOriginal(fillColorPanel);
        _radialWheel.MoveContentRequested += (_, _) => RequestMoveContent(fillColorPanel);
        _radialWheel.ResetLayoutRequested += (_, _) => RequestResetLayout(fillColorPanel);
        _radialWheel.RestoreOriginalRequested += (_, _) => RequestRestoreOriginal(fillColorPanel);
        // Acts as a toggle: a second press hides the panel. Opening first closes the toolbar's
        // panels and loads the slide's current background. UpdateLayout makes
        // ActualWidth/ActualHeight valid before positioning.
        slideSidebar.FillColorRequested += (_, _) =>
        {
            if (fillColorPanel.Visibility == Visibility.Visible)
            {
                fillColorPanel.Visibility = Visibility.Collapsed;
                return;
            }

            toolbar.CloseAllPanels();
            fillColorPanel.SetState(_viewModel.CurrentSlide?.BackgroundColor);
            fillColorPanel.Visibility = Visibility.Visible;
            fillColorPanel.UpdateLayout();
            PositionFillColorPanel(fillColorPanel, slideSidebar);
        };
        fillColorPanel.ColorSelected += (_, hex) => _viewModel.SetCurrentSlideBackground(hex);
        // Whenever the toolbar closes its panels, the fill panel closes too.
        toolbar.PanelsClosing += (_, _) => fillColorPanel.Visibility = Visibility.Collapsed;

        OverlayLayer.Children.Add(_radialWheel);
        Panel.SetZIndex(_radialWheel, 120);
        // Saved scale is clamped into the wheel's supported range; every later change is written
        // back to settings immediately.
        _radialWheel.SizeScale = Math.Clamp(settings.RadialWheelScale, RadialWheel.MinScale, RadialWheel.MaxScale);
        _radialWheel.SizeScaleChanged += (_, scale) =>
        {
            settings.RadialWheelScale = scale;
            settingsService.Save(settings);
        };
        _radialLauncher = new RadialLauncher(OverlayLayer);
        OverlayLayer.Children.Add(_radialLauncher);
        Panel.SetZIndex(_radialLauncher, 70);
        // The launcher toggles the wheel: closes it when open, otherwise opens it centred on the
        // launcher.
        _radialLauncher.Tapped += (_, _) =>
        {
            if (_radialWheel.IsOpen)
                _radialWheel.CloseWheel();
            else
                OpenRadialWheelAt(_radialLauncher.CenterOnOverlay);
        };
        _radialWheel.ToolChosen += (_, tool) =>
            _toolbar.OpenToolFromWheel(tool, _radialWheel.CenterPoint, _radialWheel.OuterRadius);
        _radialWheel.UndoRequested += (_, _) => (_currentSlot.Content as SlideCanvas)?.Undo();
        _radialWheel.ColorChosen += (_, hex) => _toolbar.SetPenColorFromWheel(hex);
        _radialWheel.CustomColorRequested += (_, _) => _toolbar.PickCustomPenColorFromWheel();
        // Preview events tunnel from the window down, so these handlers see each press and touch
        // before the controls underneath do.
        PreviewMouseDown += Window_PreviewMouseDown;
        PreviewTouchDown += Window_PreviewTouchDown;
        PreviewTouchMove += Window_PreviewTouchMove;
        PreviewTouchUp += Window_PreviewTouchUp;
        // Also dropping a touch on TouchLeave keeps a touch that leaves without a TouchUp from
        // being counted as still down.
        TouchLeave += (_, e) => _activeTouches.Remove(e.TouchDevice.Id);

        // Runs after OnSlideChanged: closes the fill panel, refreshes sidebar capabilities and
        // filmstrip highlight, and resets the play/pause icon since the new slide starts with
        // nothing playing.
        _viewModel.SlideChanged += (_, _) =>
        {
            fillColorPanel.Visibility = Visibility.Collapsed;
            slideSidebar.SetSlideCapabilities(_viewModel.CanModifyCurrentSlide, _viewModel.CanDeleteCurrentSlide);
            SlideFilmstripControl.SetCurrentSlide(_viewModel.CurrentSlide);
            slideSidebar.SetPlayPauseIcon(false);
        };

        // Layout is redone as each sidebar loads and on resize; PositionLeftSidebars skips until
        // both sidebars and the window have a width.
        zoomSidebar.Loaded += (_, _) =>
            PositionLeftSidebars(zoomSidebar, slideSidebar);
        slideSidebar.Loaded += (_, _) =>
            PositionLeftSidebars(zoomSidebar, slideSidebar);
        SizeChanged += (_, _) =>
            PositionLeftSidebars(zoomSidebar, slideSidebar);
        SetUpSidebarAutoHide(zoomSidebar, slideSidebar, fillColorPanel);

        // On close: timers stopped, HID hook removed, the asset-library subscription dropped and
        // media on the visible slide stopped.
        Closed += (_, _) =>
        {
            toolbar.StopTimers();
            _radialLauncher.StopTimers();
            _sidebarIdleTimer?.Stop();
            RawHidDigitizerMonitor.Unhook(this);
            _viewModel.AssetLibrary.AssetChosen -= onAssetChosen;
            if (_currentSlot.Content is SlideCanvas cc && cc.Slide != null)
                RevealController.StopAllMedia(cc.Slide, cc.GetElementVisual);
        };

        toolbar.UndoRequested += (_, _) => (_currentSlot.Content as SlideCanvas)?.Undo();
        toolbar.RedoRequested += (_, _) => (_currentSlot.Content as SlideCanvas)?.Redo();
        toolbar.LockToggleRequested += (_, _) =>
            (_currentSlot.Content as SlideCanvas)?.ToggleLockOnSelection();
        toolbar.DeleteElementRequested += (_, _) =>
            (_currentSlot.Content as SlideCanvas)?.DeleteArrangedElement();
        // Each request adds a fresh overlay above everything else. A saved threshold takes effect
        // immediately and is persisted. The overlay removes itself when closed.
        toolbar.CalibrateAutoDetectRequested += (_, _) =>
        {
            var overlay = new PenAutoDetectCalibrationOverlay();
            Panel.SetZIndex(overlay, 200);
            overlay.CalibrationSaved += (_, threshold) =>
            {
                PenAutoDetectClassifier.Threshold = threshold;
                settings.PenAutoDetectFlipTipHidWidthThreshold = threshold;
                settingsService.Save(settings);
            };
            overlay.Closed += (_, _) => OverlayLayer.Children.Remove(overlay);
            OverlayLayer.Children.Add(overlay);
        };
        // Result is null when there is no canvas; the icon changes only when a play state comes
        // back.
        slideSidebar.PlayPauseRequested += (_, _) =>
        {
            var nowPlaying = (_currentSlot.Content as SlideCanvas)?.ToggleSelectedVideoPlayback();
            if (nowPlaying.HasValue)
                slideSidebar.SetPlayPauseIcon(nowPlaying.Value);
        };

        // On each tool change, the move-content button's highlight is updated and the toolbox
        // settings are pushed onto the current canvas's annotation layer.
        _annotationToolbox.ToolActivated += (_, _) =>
        {
            slideSidebar.SetMoveContentActive(_annotationToolbox.ActiveTool is MoveContentTool);
            bool isSlideCanvas = _currentSlot.Content is SlideCanvas;
            ToolbarFreezeDiagnosticLog.Log(
                $"PresentWindow.ToolActivated ActiveTool={_annotationToolbox.ActiveTool?.GetType().Name ?? "null"} " +
                $"currentSlotIsSlideCanvas={isSlideCanvas}");
            if (_currentSlot.Content is SlideCanvas sc)
            {
                _annotationToolbox.Apply(sc.AnnotationCanvas);
                ToolbarFreezeDiagnosticLog.Log(
                    $"PresentWindow.Apply done EditingMode={sc.AnnotationCanvas.EditingMode} " +
                    $"IsHitTestVisible={sc.AnnotationCanvas.IsHitTestVisible}");
            }
        };
        toolbar.SelectPenStyle(ToolType.Brush);

        // SourceInitialized is when the window's native handle exists, which the HID monitor
        // registration needs; the first slide is built once the window has loaded.
        Loaded += (_, _) => ShowInitialSlide();
        SourceInitialized += (_, _) => RawHidDigitizerMonitor.RegisterOnWindow(this);
    }

    private void RequestMoveContent(FillColorPanel fillColorPanel)
    {
        fillColorPanel.Visibility = Visibility.Collapsed;
        _annotationToolbox.ActivateMoveContent();
    }

    private void RequestResetLayout(FillColorPanel fillColorPanel)
    {
        fillColorPanel.Visibility = Visibility.Collapsed;
        (_currentSlot.Content as SlideCanvas)?.ResetContentLayout();
    }

    private void RequestRestoreOriginal(FillColorPanel fillColorPanel)
    {
        fillColorPanel.Visibility = Visibility.Collapsed;
        // Returns silently when there is no canvas or it reports nothing to restore.
        if (_currentSlot.Content is not SlideCanvas canvas || !canvas.CanRestoreOriginal)
            return;
        // Only an explicit Yes proceeds; No or closing the prompt leaves the slide unchanged.
        if (CenteredMessageBox.Show(
                this,
                "Restore this slide to its original state?\n\n" +
                "Element positions will return to how they were before any move/reset, " +
                "and all annotations (ink) on this slide will be cleared.\n\n" +
                "This can be undone with Ctrl+Z.",
                "Restore Original?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        canvas.RestoreOriginalLayout();
    }

    private void OpenRadialWheelAt(Point requestedCenter)
    {
        // Mutual exclusion: the wheel and any open toolbar/sidebar panel are never up at
        // the same time, so a panel already on screen closes before the wheel appears.
        _toolbar.CloseAllPanels();
        _radialWheel.Open(requestedCenter,
            new Size(OverlayLayer.ActualWidth, OverlayLayer.ActualHeight),
            CurrentToolHighlight());
        _radialLauncher.ResetIdle();
    }

    /// <summary>
    /// Maps the active tool to the wheel entry to highlight; tools with no entry here, such as
    /// MoveContentTool, give null and nothing is highlighted.
    /// </summary>
    private ToolType? CurrentToolHighlight() => _annotationToolbox.ActiveTool switch
    {
        PenTool => ToolType.Pen,
        BrushPenTool => ToolType.Brush,
        SmallTipTool => ToolType.SmallTip,
        HighlighterTool => ToolType.Highlighter,
        EraserTool => ToolType.Eraser,
        AreaEraserTool => ToolType.AreaEraser,
        SelectTool => ToolType.Select,
        ShapeTool => ToolType.Shapes,
        LassoSelectTool => ToolType.Lasso,
        _ => null,
    };

    /// <summary>Closes an open wheel when a tap lands outside both it and its launcher
    /// button. Taps landing on other overlay UI (toolbar, sidebars, panels) leave the
    /// wheel open.</summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_radialWheel.IsOpen) return;
        if (e.OriginalSource is DependencyObject d &&
            (IsInside(_radialWheel, d) || IsInside(_radialLauncher, d)))
            return;
        // Taps that land on any hit-testable overlay element count as overlay UI and keep the
        // wheel open.
        if (IsOverOverlayUi(e.GetPosition(OverlayLayer)))
            return;
        _radialWheel.CloseWheel();
    }

    /// <summary>
    /// Walks up from the source element and reports whether root is an ancestor or the element
    /// itself. Visual and Visual3D nodes use the visual tree; other nodes, such as text content
    /// elements, have no visual parent and use the logical tree.
    /// </summary>
    private static bool IsInside(DependencyObject root, DependencyObject source)
    {
        for (DependencyObject? d = source; d != null;
             d = (d is Visual or System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d))
        {
            if (ReferenceEquals(d, root)) return true;
        }
        return false;
    }

    /// <summary>Track every active touch for the two-finger-tap-to-open-the-wheel
    /// gesture, and still close an open wheel on a single-finger tap outside both it
    /// and its launcher button.</summary>
    private void Window_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        // All touch positions are taken relative to OverlayLayer, the same space used for hit
        // tests and the wheel centre.
        Point pos = e.GetTouchPoint(OverlayLayer).Position;
        if (_radialWheel.IsOpen && e.OriginalSource is DependencyObject d &&
            !IsInside(_radialWheel, d) && !IsInside(_radialLauncher, d) &&
            !IsOverOverlayUi(pos))
        {
            _radialWheel.CloseWheel();
        }

        // The indexer adds the touch, or overwrites it if the same device id is already present.
        _activeTouches[e.TouchDevice.Id] = pos;

        // The candidate starts on the second finger, and timing is measured from it. Example:
        // fingers at (100,200) and (300,400) give a midpoint of (200,300). Each time a touch-down
        // brings the count to exactly two, the cancelled flag is recomputed from scratch.
        if (_activeTouches.Count == 2)
        {
            var points = _activeTouches.Values.ToArray();
            _twoFingerCandidate = true;
            // Cancel the gesture outright if either finger is already on overlay UI.
            _twoFingerCancelled = IsOverOverlayUi(points[0]) || IsOverOverlayUi(points[1]);
            _twoFingerMidpoint = new Point(
                (points[0].X + points[1].X) / 2,
                (points[0].Y + points[1].Y) / 2);
            _twoFingerDownTime = DateTime.UtcNow;
            ToolbarFreezeDiagnosticLog.Log($"TwoFingerTap candidate start cancelledOnUi={_twoFingerCancelled}");
        }
        else if (_activeTouches.Count > 2)
        {
            // A third finger makes this no longer a clean two-finger tap - devices that
            // report palm contact as one or more extra touch points would otherwise open
            // the wheel spuriously while you write with one finger and rest your palm.
            if (_twoFingerCandidate && !_twoFingerCancelled)
                ToolbarFreezeDiagnosticLog.Log("TwoFingerTap cancelled: third finger");
            _twoFingerCancelled = true;
        }
    }

    private void Window_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        // Only fingers of a live, uncancelled candidate are checked.
        if (!_twoFingerCandidate || _twoFingerCancelled) return;
        if (!_activeTouches.TryGetValue(e.TouchDevice.Id, out var start)) return;
        Point current = e.GetTouchPoint(OverlayLayer).Position;
        // Generous tolerance (well past a normal finger-tap wiggle) rather than an
        // exact "touch both for the same instant" check.
        if (Math.Abs(current.X - start.X) > 20 || Math.Abs(current.Y - start.Y) > 20)
        {
            if (!_twoFingerCancelled) ToolbarFreezeDiagnosticLog.Log("TwoFingerTap cancelled: movement");
            _twoFingerCancelled = true;
        }
    }

    private void Window_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        // Removal comes first so the count reflects remaining fingers; nothing is decided until
        // the last finger lifts.
        _activeTouches.Remove(e.TouchDevice.Id);
        if (_activeTouches.Count != 0 || !_twoFingerCandidate) return;

        // Held time runs from the second finger's touch-down to the last finger's lift: 350 ms
        // opens the wheel, 450 ms does not. Both flags are reset whatever the outcome, ready for
        // the next gesture.
        double heldMs = (DateTime.UtcNow - _twoFingerDownTime).TotalMilliseconds;
        bool shouldOpen = !_twoFingerCancelled && heldMs < 400 && !_radialWheel.IsOpen;
        ToolbarFreezeDiagnosticLog.Log($"TwoFingerTap end cancelled={_twoFingerCancelled} heldMs={heldMs:F0} wheelAlreadyOpen={_radialWheel.IsOpen}");
        _twoFingerCandidate = false;
        _twoFingerCancelled = false;
        if (shouldOpen)
            OpenRadialWheelAt(_twoFingerMidpoint);
    }

    /// <summary>
    /// True when any input-hit-testable element of OverlayLayer lies under the point.
    /// </summary>
    private bool IsOverOverlayUi(Point overlayPoint) =>
        OverlayLayer.InputHitTest(overlayPoint) != null;

    /// <summary>
    /// Sets up sidebar auto-hide. The left sidebars hide after 10 s without interaction. They slide
    /// left to leave a 6-unit strip at 45% opacity, and a transparent wake shield over that strip
    /// brings them back on tap. Any press on the sidebars or fill panel reveals them and restarts
    /// the countdown. The toggle handle and ToggleChromeVisibility drive this through
    /// _setSidebarsHidden.
    /// </summary>
    private void SetUpSidebarAutoHide(ZoomSidebar zoomSidebar, SlideActionsSidebar slideSidebar,
        FillColorPanel fillColorPanel)
    {
        TimeSpan animation = TimeSpan.FromMilliseconds(220);
        bool hidden = false;
        // Stamped only by tap-driven hides; Reveal uses it to ignore a tap reveal arriving too
        // soon afterwards.
        DateTime lastHideAt = DateTime.MinValue;

        // The toggle handle is given zoomTransform too, so it slides out and back with the zoom
        // sidebar.
        var zoomTransform = new TranslateTransform();
        var slideTransform = new TranslateTransform();
        zoomSidebar.RenderTransform = zoomTransform;
        slideSidebar.RenderTransform = slideTransform;

        // A Transparent background, unlike none, makes the shield hit-testable so it can catch
        // taps on the peeking strip.
        Border wakeShield = new()
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Visibility = Visibility.Collapsed,
        };
        OverlayLayer.Children.Add(wakeShield);
        Panel.SetZIndex(wakeShield, 65);

        // Explicit collapse/expand handle. Positioned by PositionLeftSidebars so it
        // always stays vertically centered on the combined sidebar block.
        _sidebarToggleIcon = new AppIcon { Icon = "ChevronLeft", Size = 12 };
        _sidebarToggleButton = new Border
        {
            Width = 22,
            Height = 48,
            CornerRadius = new CornerRadius(0, 6, 6, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = _sidebarToggleIcon,
        };
        _sidebarToggleButton.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _sidebarToggleButton.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        _sidebarToggleButton.BorderThickness = new Thickness(1);
        _sidebarToggleButton.RenderTransform = zoomTransform;
        // Each input type is handled and marked handled so the press does not reach what lies
        // below; the mouse path ignores presses that come from a stylus, which would otherwise
        // toggle a second time.
        _sidebarToggleButton.PreviewStylusDown += (_, e) => { e.Handled = true; _setSidebarsHidden?.Invoke(!hidden, true); };
        _sidebarToggleButton.PreviewMouseDown += (_, e) =>
        {
            e.Handled = true;
            if (e.StylusDevice != null) return;
            _setSidebarsHidden?.Invoke(!hidden, true);
        };
        _sidebarToggleButton.PreviewTouchDown += (_, e) => { e.Handled = true; _setSidebarsHidden?.Invoke(!hidden, true); };
        OverlayLayer.Children.Add(_sidebarToggleButton);
        Panel.SetZIndex(_sidebarToggleButton, 64);

        // Does nothing when already shown. A tap reveal within 250 ms of a tap hide is ignored:
        // 180 ms after is dropped, 300 ms after reveals.
        void Reveal(bool fromTap = false)
        {
            if (!hidden) return;
            if (fromTap && DateTime.UtcNow - lastHideAt < TimeSpan.FromMilliseconds(250))
            {
                ToolbarFreezeDiagnosticLog.Log("SidebarAutoHide reveal SWALLOWED (too soon after hide, elapsedMs=" +
                    $"{(DateTime.UtcNow - lastHideAt).TotalMilliseconds:F0})");
                return;
            }
            hidden = false;
            _sidebarToggleIcon.Icon = "ChevronLeft";
            ToolbarFreezeDiagnosticLog.Log("SidebarAutoHide SHOW");
            zoomTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, animation));
            slideTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, animation));
            zoomSidebar.BeginAnimation(OpacityProperty, new DoubleAnimation(1, animation));
            slideSidebar.BeginAnimation(OpacityProperty, new DoubleAnimation(1, animation));
            // A new one-shot timer per reveal keeps the shield up 350 ms, past the 220 ms slide-in
            // animation, before collapsing it.
            var collapse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            collapse.Tick += (_, _) =>
            {
                collapse.Stop();
                wakeShield.Visibility = Visibility.Collapsed;
            };
            collapse.Start();
        }

        void Hide(bool fromTap = false)
        {
            // Refuses while either sidebar has no Canvas.Left yet (PositionLeftSidebars has not
            // run), since the slide-out distance is computed from it.
            if (hidden || double.IsNaN(Canvas.GetLeft(zoomSidebar)) ||
                double.IsNaN(Canvas.GetLeft(slideSidebar))) return;
            hidden = true;
            if (fromTap) lastHideAt = DateTime.UtcNow;
            _sidebarToggleIcon.Icon = "ChevronRight";
            ToolbarFreezeDiagnosticLog.Log("SidebarAutoHide HIDE");
            fillColorPanel.Visibility = Visibility.Collapsed;
            // Translate left by the sidebar's right edge minus 6, leaving 6 units showing; e.g.
            // left 16, width 60 gives -70, right edge at 6.
            double zoomPeek = Canvas.GetLeft(zoomSidebar) + zoomSidebar.ActualWidth - 6;
            double slidePeek = Canvas.GetLeft(slideSidebar) + slideSidebar.ActualWidth - 6;
            zoomTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-zoomPeek, animation));
            slideTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-slidePeek, animation));
            zoomSidebar.BeginAnimation(OpacityProperty, new DoubleAnimation(0.45, animation));
            slideSidebar.BeginAnimation(OpacityProperty, new DoubleAnimation(0.45, animation));
            // The shield is 28 wide at x 0 and spans from the zoom sidebar's top to the slide
            // sidebar's bottom, so it covers the whole peeking block.
            double top = Canvas.GetTop(zoomSidebar);
            wakeShield.Width = 28;
            wakeShield.Height = Math.Max(0, Canvas.GetTop(slideSidebar) + slideSidebar.ActualHeight - top);
            Canvas.SetLeft(wakeShield, 0);
            Canvas.SetTop(wakeShield, top);
            wakeShield.Visibility = Visibility.Visible;
        }

        void RevealAndResetIdleTimer(bool fromTap = false)
        {
            Reveal(fromTap);
            _sidebarIdleTimer!.Stop();
            _sidebarIdleTimer.Start();
        }
        // The timer is stopped first. If Hide declined because the sidebars are not yet
        // positioned, the countdown restarts to try again. Once hidden, the timer stays stopped
        // until a reveal restarts it.
        void IdleElapsed(object? s, EventArgs e)
        {
            _sidebarIdleTimer!.Stop();
            Hide();
            if (!hidden) _sidebarIdleTimer.Start();
        }

        _sidebarIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _sidebarIdleTimer.Tick += IdleElapsed;
        // Hovering only restarts the countdown while shown and never reveals. Presses reveal
        // (subject to the 250 ms rule) and restart it.
        foreach (UIElement element in new UIElement[] { zoomSidebar, slideSidebar, fillColorPanel })
        {
            element.MouseEnter += (_, _) =>
            {
                if (!hidden) RevealAndResetIdleTimer();
            };
            element.PreviewMouseDown   += (_, _) => RevealAndResetIdleTimer(fromTap: true);
            element.PreviewStylusDown  += (_, _) => RevealAndResetIdleTimer(fromTap: true);
            element.PreviewTouchDown   += (_, _) => RevealAndResetIdleTimer(fromTap: true);
        }

        // Reveal tap comes through the wake shield itself rather than the sidebars.
        wakeShield.PreviewMouseDown  += (_, e) => { e.Handled = true; RevealAndResetIdleTimer(fromTap: true); };
        wakeShield.PreviewStylusDown += (_, e) => { e.Handled = true; RevealAndResetIdleTimer(fromTap: true); };
        wakeShield.PreviewTouchDown  += (_, e) => { e.Handled = true; RevealAndResetIdleTimer(fromTap: true); };
        // Any window resize shows the sidebars and restarts the countdown.
        SizeChanged += (_, _) => RevealAndResetIdleTimer();
        Loaded += (_, _) => _sidebarIdleTimer.Start();

        _sidebarsHidden = () => hidden;
        // A hide request also stops the idle timer, so the sidebars stay hidden until something
        // reveals them; a show request reveals and restarts the countdown.
        _setSidebarsHidden = (hide, fromTap) =>
        {
            if (hide)
            {
                _sidebarIdleTimer!.Stop();
                Hide(fromTap);
            }
            else
            {
                RevealAndResetIdleTimer(fromTap);
            }
        };
    }

    /// <summary>
    /// Stacks the two sidebars at x 16 with a 16 gap, centred vertically as one block. Example:
    /// height 1080, sidebars 200 and 300 tall, total 516. Top is (1080-516)/2 = 282, so the slide
    /// sidebar goes at 282+200+16 = 498. The 48-tall handle sits at 282+(516-48)/2 = 516.
    /// </summary>
    private void PositionLeftSidebars(ZoomSidebar zoomSidebar, SlideActionsSidebar slideSidebar)
    {
        // Before layout the widths are zero and centring would give wrong positions, so nothing is
        // placed until both sidebars and the window are measured.
        if (zoomSidebar.ActualWidth <= 0 ||
            slideSidebar.ActualWidth <= 0 ||
            ActualWidth <= 0) return;

        // Both sidebars are laid out together as a single stack with one shared
        // vertical center.
        const double gap = 16;
        double totalHeight = zoomSidebar.ActualHeight + gap + slideSidebar.ActualHeight;
        // When the block is taller than the window, top is floored at 16 and the block runs off
        // the bottom instead of the top.
        double top = Math.Max(gap, (ActualHeight - totalHeight) / 2);

        Canvas.SetLeft(zoomSidebar, gap);
        Canvas.SetTop(zoomSidebar, top);

        Canvas.SetLeft(slideSidebar, gap);
        Canvas.SetTop(slideSidebar, top + zoomSidebar.ActualHeight + gap);

        if (_sidebarToggleButton is { } toggle)
        {
            // Centered on the combined block's full height, beside the wider sidebar.
            double blockWidth = Math.Max(zoomSidebar.ActualWidth, slideSidebar.ActualWidth);
            Canvas.SetLeft(toggle, gap + blockWidth);
            Canvas.SetTop(toggle, top + (totalHeight - toggle.Height) / 2);
        }
    }

    /// <summary>
    /// Puts the panel 12 units right of the slide sidebar at its top, clamped inside the overlay;
    /// e.g. overlay 1920 wide and panel 300 wide gives a maximum left of 1620.
    /// </summary>
    private void PositionFillColorPanel(FillColorPanel panel, SlideActionsSidebar slideSidebar)
    {
        double left = Canvas.GetLeft(slideSidebar) + slideSidebar.ActualWidth + 12;
        double top = Canvas.GetTop(slideSidebar);
        double maxLeft = Math.Max(0, OverlayLayer.ActualWidth - panel.ActualWidth);
        double maxTop = Math.Max(0, OverlayLayer.ActualHeight - panel.ActualHeight);
        Canvas.SetLeft(panel, Math.Clamp(left, 0, maxLeft));
        Canvas.SetTop(panel, Math.Clamp(top, 0, maxTop));
    }

    private void SlideFilmstripTab_Click(object sender, RoutedEventArgs e)
    {
        ToggleSlideFilmstrip();
    }

    /// <summary>
    /// Flips the filmstrip. The tab icon is rotated 0 when open and 180 when closed. The current
    /// slide is re-highlighted on opening because the strip may have missed changes while
    /// collapsed.
    /// </summary>
    private void ToggleSlideFilmstrip()
    {
        _slideFilmstripOpen = !_slideFilmstripOpen;
        SlideFilmstripControl.Visibility = _slideFilmstripOpen ? Visibility.Visible : Visibility.Collapsed;
        SlideFilmstripTabIcon.RenderTransform =
            new RotateTransform(_slideFilmstripOpen ? 0 : 180);
        if (_slideFilmstripOpen)
            SlideFilmstripControl.SetCurrentSlide(_viewModel.CurrentSlide);
    }

    private void SlideFilmstripControl_SlideSelected(object sender, Slide slide)
    {
        // Selections during a transition are dropped, as are slides the view model cannot find
        // (index -1).
        if (_transitionInProgress) return;

        int targetIndex = _viewModel.IndexOf(slide);
        if (targetIndex < 0) return;

        // True when the target comes before the current slide; it is passed as enterFullyRevealed,
        // so going back shows the slide fully revealed as Previous does.
        bool isBackward = targetIndex < _viewModel.CurrentSlideIndex;
        _viewModel.GoToSlide(targetIndex, useConfiguredTransition: false, isBackward);
        ToggleSlideFilmstrip();
    }

    /// <summary>
    /// Builds the first slide's canvas straight into the current slot with no transition, then
    /// applies the view model's reveal step and tool settings once the canvas has loaded.
    /// </summary>
    private void ShowInitialSlide()
    {
        if (_viewModel.CurrentSlide is not { } slide) return;

        var canvas = new SlideCanvas
        {
            RestorePersistedZoom = true,
            // The toolbox comes first, so loading the slide clears the shared select tool.
            Toolbox = _annotationToolbox,
            Slide = slide,
            IsEditable = false,
            SessionPartId = _viewModel.ActivePart.Id,
            AllowElementArrange = _viewModel.CanModifyCurrentSlide,
        };
        // Same per-canvas wiring as in OnSlideChanged: arrange edits reach the view model, lock
        // state reaches the toolbar, and video end resets the play icon.
        canvas.ArrangeEdited += (_, _) => _viewModel.NotifyCurrentSlideArranged();
        canvas.SelectionLockStateChanged += (_, _) =>
            _toolbar.SetSelectionLocked(canvas.IsCurrentSelectionLocked);
        canvas.VideoPlaybackEnded += (_, _) => _slideSidebar.SetPlayPauseIcon(false);
        canvas.AutoDetectTipChanged += (_, _) => _toolbar.RefreshOpenPenPanelIfNeeded();

        _currentSlot.Content = canvas;
        canvas.Loaded += (_, _) =>
        {
            RevealController.ApplyState(slide, _viewModel.RevealStep, canvas.GetElementVisual, triggerMediaPlayback: true);
            _annotationToolbox.Apply(canvas.AnnotationCanvas);
        };
    }

    /// <summary>
    /// Handles a slide change. A new canvas for the new slide goes into the standby slot above the
    /// visible one, and the transition plays. The slot roles swap at once, while the old canvas's
    /// media, toolbox link and slot content are released in a one-shot cleanup. An autosave is then
    /// started off the UI thread.
    /// </summary>
    private void OnSlideChanged(object? sender, SlideChangedEventArgs e)
    {
        var outgoing = _currentSlot;
        var incoming = _standbySlot;

        SlideCanvas? oldCanvas = outgoing.Content as SlideCanvas;
        Slide? oldSlide = oldCanvas?.Slide;

        var newCanvas = new SlideCanvas
        {
            RestorePersistedZoom = true,
            Toolbox = _annotationToolbox,
            Slide = e.NewSlide,
            IsEditable = false,
            SessionPartId = _viewModel.ActivePart.Id,
            AllowElementArrange = _viewModel.CanModifyCurrentSlide,
        };
        newCanvas.ArrangeEdited += (_, _) => _viewModel.NotifyCurrentSlideArranged();
        newCanvas.SelectionLockStateChanged += (_, _) =>
            _toolbar.SetSelectionLocked(newCanvas.IsCurrentSelectionLocked);
        newCanvas.VideoPlaybackEnded += (_, _) => _slideSidebar.SetPlayPauseIcon(false);
        newCanvas.AutoDetectTipChanged += (_, _) => _toolbar.RefreshOpenPenPanelIfNeeded();
        // The new canvas starts with nothing selected, so the toolbar's lock indicator is cleared.
        _toolbar.SetSelectionLocked(false);
        incoming.Content = newCanvas;
        // Reveal state and tool settings are applied only after Loaded. GetElementVisual and
        // AnnotationCanvas need the canvas's visual tree to exist first. ApplyState sets every
        // element at once, so the slide appears already at its initial step, its shown media playing.
        newCanvas.Loaded += (_, _) =>
        {
            RevealController.ApplyState(e.NewSlide, e.InitialRevealStep, newCanvas.GetElementVisual, triggerMediaPlayback: true);
            _annotationToolbox.Apply(newCanvas.AnnotationCanvas);
        };

        // The incoming slot is drawn above the outgoing one during the transition.
        Panel.SetZIndex(incoming, 1);
        Panel.SetZIndex(outgoing, 0);

        var outgoingGroup = outgoing.RenderTransform as TransformGroup;
        var incomingGroup = incoming.RenderTransform as TransformGroup;
        DiagnosticLogBuffer.Append("transition_diagnostic.log",
            $"OnSlideChanged transition={e.Transition} width={ActualWidth:F0} " +
            $"outgoingGroup={outgoingGroup != null} outgoingScale={outgoingGroup?.Children.OfType<ScaleTransform>().Any()} " +
            $"outgoingTranslate={outgoingGroup?.Children.OfType<TranslateTransform>().Any()} " +
            $"incomingGroup={incomingGroup != null} incomingScale={incomingGroup?.Children.OfType<ScaleTransform>().Any()} " +
            $"incomingTranslate={incomingGroup?.Children.OfType<TranslateTransform>().Any()}");
        // Set before the transition starts so navigation keys and filmstrip picks are blocked for
        // its whole length.
        _transitionInProgress = true;
        // One shot, shared by whichever of the two cleanup triggers fires first: the
        // transition's own completion callback, or a backup timer (see
        // StartTransitionSafetyTimer).
        bool cleanupRan = false;
        void OnTransitionCleanup()
        {
            if (cleanupRan) return;
            cleanupRan = true;
            // Releases the navigation lock, stops the old slide's media and detaches the shared
            // toolbox from the old canvas. The outgoing slot is emptied only if it still holds the
            // old canvas; if a later change already put a newer canvas there, it is left alone.
            ClearTransitionInProgress();

            if (oldCanvas != null && oldSlide != null)
                RevealController.StopAllMedia(oldSlide, oldCanvas.GetElementVisual);
            if (oldCanvas != null)
                oldCanvas.Toolbox = null;
            if (outgoing.Content == oldCanvas)
                outgoing.Content = null;
            newCanvas.FlushInkRenderer();
        }

        // The backup timer starts before Play, so even a completion that runs immediately still
        // finds it and stops it.
        StartTransitionSafetyTimer(OnTransitionCleanup);

        TransitionPlayer.Play(outgoing, incoming, e.Transition, TransitionDurationMs, ActualWidth, OnTransitionCleanup);

        // Roles swap as soon as the transition starts, so input from now on targets the new
        // canvas.
        _currentSlot = incoming;
        _standbySlot = outgoing;

        // Deck state is captured on the UI thread; only the finishing and writing run on the
        // thread pool, and that task is not awaited.
        var pendingSave = AutoSaveService.TryPrepare(_viewModel.Deck);
        _ = Task.Run(() => AutoSaveService.TryFinishAndWrite(pendingSave));
    }

    /// <summary>Backup in case the transition's completion callback never fires, which
    /// would otherwise leave the transition lock set and block all slide navigation.
    /// </summary>
    private void StartTransitionSafetyTimer(Action onCleanup)
    {
        // Only one backup timer exists at a time; starting another replaces the previous one.
        _transitionSafetyTimer?.Stop();
        _transitionSafetyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
        _transitionSafetyTimer.Tick += (_, _) =>
        {
            if (!_transitionInProgress) return;
            DiagnosticLogBuffer.Append("transition_diagnostic.log",
                "SAFETY TIMER fired - Storyboard.Completed never arrived, force-clearing _transitionInProgress");
            onCleanup();
        };
        _transitionSafetyTimer.Start();
    }

    /// <summary>
    /// Releases the navigation lock and stops and drops the backup timer, so it cannot fire after a
    /// normal completion.
    /// </summary>
    private void ClearTransitionInProgress()
    {
        _transitionInProgress = false;
        _transitionSafetyTimer?.Stop();
        _transitionSafetyTimer = null;
    }

    /// <summary>
    /// Asks how to leave. Yes stamps the part's end time, so the next resume starts a new part; No
    /// leaves it open. Both save and close the window; Cancel keeps presenting.
    /// </summary>
    private void HandleExitRequested()
    {
        SessionPart part = _viewModel.ActivePart;
        MessageBoxResult result = CenteredMessageBox.Show(this,
            $"End Part {part.PartNumber} here?\n\n" +
            $"Yes = Part {part.PartNumber} ends now - Resume Class will start Part {part.PartNumber + 1} at the next slide.\n" +
            $"No = just pause - Resume Class will continue this same Part {part.PartNumber} from here.",
            "End This Part?",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        // Closing the prompt with its title-bar X returns None, which counts as Cancel.
        if (result is MessageBoxResult.Cancel or MessageBoxResult.None) return;
        if (result == MessageBoxResult.Yes) part.EndedUtc = DateTime.UtcNow;

        // Save before navigating away, same as page turns - capture state on this thread first,
        // then write off it so the close isn't blocked on IO.
        var exitSave = AutoSaveService.TryPrepare(_viewModel.Deck);
        _ = Task.Run(() => AutoSaveService.TryFinishAndWrite(exitSave));

        Close();
    }

    /// <summary>
    /// Shows or hides the elements of the given step on the current slide; ignored when no canvas
    /// or slide is present.
    /// </summary>
    private void OnRevealStepChanged(object? sender, RevealStepEventArgs e)
    {
        if (_currentSlot.Content is not SlideCanvas canvas || _viewModel.CurrentSlide == null)
            return;

        if (e.IsReveal)
            RevealController.RevealStep(_viewModel.CurrentSlide, e.Step, canvas.GetElementVisual);
        else
            RevealController.HideStep(_viewModel.CurrentSlide, e.Step, canvas.GetElementVisual);
    }

    /// <summary>
    /// Key handling. Keys typed into a TextBox pass through. Digits from either row build the go-to
    /// buffer. Navigation keys are ignored during a transition and clear the buffer. Escape closes
    /// the top-most open thing, or asks to exit when nothing is open. Keys not listed are left
    /// unhandled.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox) return;

        // Digit keys are contiguous in the Key enum, so the offset is the digit: Key.D7 - Key.D0 =
        // 7.
        int digit = e.Key switch
        {
            >= Key.D0 and <= Key.D9 => e.Key - Key.D0,
            >= Key.NumPad0 and <= Key.NumPad9 => e.Key - Key.NumPad0,
            _ => -1,
        };

        if (digit >= 0)
        {
            _goToSlideBuffer += digit.ToString();
            ShowGoToSlideBuffer();
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Right or Key.PageDown:
                if (!_transitionInProgress)
                {
                    ClearGoToSlideBuffer();
                    _viewModel.NextCommand.Execute(null);
                }
                break;

            case Key.Left or Key.PageUp:
                if (!_transitionInProgress)
                {
                    ClearGoToSlideBuffer();
                    _viewModel.PreviousCommand.Execute(null);
                }
                break;

            case Key.Home:
                if (!_transitionInProgress)
                {
                    ClearGoToSlideBuffer();
                    _viewModel.HomeCommand.Execute(null);
                }
                break;

            case Key.G:
                ToggleSlideFilmstrip();
                break;

            case Key.Z when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                (_currentSlot.Content as SlideCanvas)?.Undo();
                break;

            case Key.Y when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                (_currentSlot.Content as SlideCanvas)?.Redo();
                break;

            case Key.Enter:
                // Typing 1, 2, Enter parses 12 and targets index 11. It enters fully revealed when
                // that is before the current slide. A buffer too long to fit an int fails to parse
                // and does nothing.
                if (!_transitionInProgress && _goToSlideBuffer.Length > 0 && int.TryParse(_goToSlideBuffer, out int targetDisplayNo))
                {
                    int targetIndex = targetDisplayNo - 1;
                    _viewModel.GoToSlide(targetIndex, useConfiguredTransition: false, enterFullyRevealed: targetIndex < _viewModel.CurrentSlideIndex);
                }
                // Cleared and hidden whether or not navigation happened, e.g. when Enter arrives
                // mid-transition.
                _goToSlideBuffer = "";
                HideGoToSlideBuffer();
                break;

            case Key.Escape:
                // Escape closes the wheel first, then the filmstrip, then a pending slide number,
                // and only exits when none of these is open.
                if (_radialWheel.IsOpen)
                {
                    _radialWheel.CloseWheel();
                }
                else if (_slideFilmstripOpen)
                {
                    ToggleSlideFilmstrip();
                }
                else if (_goToSlideBuffer.Length > 0)
                {
                    _goToSlideBuffer = "";
                    HideGoToSlideBuffer();
                }
                else
                {
                    _viewModel.ExitCommand.Execute(null);
                }
                break;

            case Key.Tab:
                ToggleChromeVisibility();
                break;

            default:
                return;
        }

        // Reached only by the handled cases; the default branch returns before this.
        e.Handled = true;
    }

    /// <summary>Hides the toolbar and both sidebars together, or shows them again.</summary>
    private void ToggleChromeVisibility()
    {
        // Hides when either part is still showing and shows only when both are hidden. Example:
        // toolbar hidden, sidebars shown, so hide is true and both end hidden. fromTap is false,
        // so the 250 ms reveal rule does not apply.
        bool hide = !_toolbar.IsChromeHidden || (_sidebarsHidden != null && !_sidebarsHidden());
        ToolbarFreezeDiagnosticLog.Log(
            $"ChromeToggle key -> hidden={hide} (toolbarHidden={_toolbar.IsChromeHidden} " +
            $"sidebarsHidden={_sidebarsHidden?.Invoke().ToString() ?? "null"})");
        _toolbar.SetChromeHidden(hide);
        _setSidebarsHidden?.Invoke(hide, false);
    }

    private void ShowGoToSlideBuffer()
    {
        // The overlay is refreshed on every digit, so it always shows the full buffer typed so
        // far.
        GoToSlideText.Text = $"Go to slide: {_goToSlideBuffer}";
        GoToSlideOverlay.Visibility = Visibility.Visible;
    }

    private void HideGoToSlideBuffer()
    {
        GoToSlideOverlay.Visibility = Visibility.Collapsed;
    }

    private void ClearGoToSlideBuffer()
    {
        // No-op when already empty, so navigation keys leave the overlay alone when no number is
        // pending.
        if (_goToSlideBuffer.Length == 0) return;
        _goToSlideBuffer = "";
        HideGoToSlideBuffer();
    }
}
