/*
 * Code-behind for a slide canvas control. It wraps dependency properties for the slide, its
 * selection and display options. It connects an annotation toolbox's active tool to the annotation
 * ink canvas and drives video and GIF element playback. Strokes on the ink canvas are kept in the
 * same order as the slide's annotation models, so tags can be matched by index. Erase and shape
 * events change both collections together and push an undo record. Loaded starts a 150 ms check
 * timer and schedules two renderer flushes, and Unloaded stops the timer and clears glow strokes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Annotation;
using App.Core.Models;
using App.Presentation;
using SelectTool = App.Annotation.SelectTool;

namespace App.UI.Views
{
    public partial class SlideCanvas : UserControl
    {
        public SlideCanvas()
        {
            InitializeComponent();
            // The timer comes from a field initializer, which runs before this body, so it already
            // exists here. It ticks only between Loaded and Unloaded.
            _fistStaleCheckTimer.Tick += (_, _) => HealStaleFistStateIfNeeded();
            Loaded += (_, _) =>
            {
                _fistStaleCheckTimer.Start();

                // The first flush waits at Background priority until the loading work queued ahead
                // of it has run. The one-shot timer below calls the same flush again 400 ms later.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    AnnotationInkCanvas.FlushRendererIfIdle()));

                // A new timer is built on every Loaded. It stops itself on its first tick, so each
                // one fires exactly once.
                var guaranteedFlushTimer = new DispatcherTimer
                    { Interval = TimeSpan.FromMilliseconds(GuaranteedInkFlushDelayMs) };

                guaranteedFlushTimer.Tick += (_, _) =>
                {
                    guaranteedFlushTimer.Stop();
                    AnnotationInkCanvas.FlushRendererIfIdle();
                };
                guaranteedFlushTimer.Start();
            };
            // Stopping the check timer here keeps it from ticking while the control is detached.
            // It restarts on the next Loaded.
            Unloaded += (_, _) =>
            {
                _fistStaleCheckTimer.Stop();
                ClearGlowStrokes();
            };
        }

        #region Dependency Properties

        public bool IsSelectionOverlayVisible
        {
            get => (bool)GetValue(IsSelectionOverlayVisibleProperty);
            set => SetValue(IsSelectionOverlayVisibleProperty, value);
        }

        public bool IsGridVisible
        {
            get => (bool)GetValue(IsGridVisibleProperty);
            set => SetValue(IsGridVisibleProperty, value);
        }

        public int ThumbnailDecodeWidth
        {
            get => (int)GetValue(ThumbnailDecodeWidthProperty);
            set => SetValue(ThumbnailDecodeWidthProperty, value);
        }

        public Slide? Slide
        {
            get => (Slide?)GetValue(SlideProperty);
            set => SetValue(SlideProperty, value);
        }
        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        public bool RestorePersistedZoom
        {
            get => (bool)GetValue(RestorePersistedZoomProperty);
            set => SetValue(RestorePersistedZoomProperty, value);
        }

        public SlideElement? SelectedElement
        {
            get => (SlideElement?)GetValue(SelectedElementProperty);
            set => SetValue(SelectedElementProperty, value);
        }

        public double SelectionLeft { get => (double)GetValue(SelectionLeftProperty); private set => SetValue(SelectionLeftProperty, value); }
        public double SelectionTop { get => (double)GetValue(SelectionTopProperty); private set => SetValue(SelectionTopProperty, value); }
        public double SelectionWidth { get => (double)GetValue(SelectionWidthProperty); private set => SetValue(SelectionWidthProperty, value); }
        public double SelectionHeight { get => (double)GetValue(SelectionHeightProperty); private set => SetValue(SelectionHeightProperty, value); }

        public System.Collections.ObjectModel.ObservableCollection<SlideElement>? MultiSelectedElements
        {
            get => (System.Collections.ObjectModel.ObservableCollection<SlideElement>?)
                GetValue(MultiSelectedElementsProperty);
            set => SetValue(MultiSelectedElementsProperty, value);
        }

        /// <summary>
        /// Moves the CollectionChanged handler from the old collection to the new one, so only the
        /// current collection drives bounds updates. A null new value leaves nothing subscribed,
        /// but the bounds are still recomputed.
        /// </summary>
        private static void OnMultiSelectedElementsChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SlideCanvas canvas) return;
            if (e.OldValue is System.Collections.ObjectModel.ObservableCollection<SlideElement> oldColl)
                oldColl.CollectionChanged -= canvas.MultiSelectedElements_CollectionChanged;
            if (e.NewValue is System.Collections.ObjectModel.ObservableCollection<SlideElement> newColl)
                newColl.CollectionChanged += canvas.MultiSelectedElements_CollectionChanged;
            canvas.UpdateSelectionBounds();
        }

        /// <summary>
        /// Every kind of change, including Reset, recomputes the whole selection bounds rather than
        /// applying a delta.
        /// </summary>
        private void MultiSelectedElements_CollectionChanged(
            object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateSelectionBounds();
        }

        #endregion

        private List<SlideElement> _moveMembers = new();
        /// <summary>
        /// Start positions and rectangles are keyed by element Id, so each element has at most one
        /// entry per drag.
        /// </summary>
        private readonly Dictionary<Guid, (double x, double y)> _moveStartPositions = new();
        private readonly Dictionary<Guid, Rect> _moveUndoStartRects = new();

        private List<SlideElement> _resizeMembers = new();
        private readonly Dictionary<Guid, Rect> _resizeStartRects = new();
        /// <summary>
        /// -1 can never be a real distance between two points, so it works as a "not set" value.
        /// </summary>
        private double _stylusPinchStartDistance = -1;
        private Point? _moveStartMouse;

        private bool _isMoving;

        private FrameworkElement _moveTarget;

        private bool _moveThresholdCrossed;

        private Point _moveStartRootScreenOrigin;

        private double _moveStartViewboxScale;

        private bool _moveFromMultiSet;
        private bool _resizeFromMultiSet;

        private SlideElement? _soloSelected;
        private Rect _resizeStartBounds;
        private double _resizeAccumDx;
        private double _resizeAccumDy;

        #region Marquee selection

        private bool _isMarqueeSelecting;
        private Point _marqueeStart;

        private SlideElement? _marqueeTapTarget;
        private bool _marqueeFromLocked;
        private const double MarqueeTapThresholdPx = 6.0;

        #endregion

        #region 幻灯片页缩放

        /// <summary>
        /// Zoom is bounded from 1.0, the unscaled slide, up to 5.0.
        /// </summary>
        private const double MinZoom = 1.0;
        private const double MaxZoom = 5.0;

        private const double MaxManipulationScaleRatioPerFrame = 1.12;
        /// <summary>
        /// The lower bound is the reciprocal of the upper one, so a frame may shrink by the same
        /// factor it may grow. For example, 1 / 1.12 ≈ 0.893.
        /// </summary>
        private const double MinManipulationScaleRatioPerFrame = 1.0 / MaxManipulationScaleRatioPerFrame;
        private const double ZoomScaleEmaAlpha = 0.12;

        private double _zoomScaleEma;

        #endregion

        #region 手写笔双指缩放

        private int? _contentMoveOwnerStylusId;
        private int? _stylusPinchPrimaryId;
        private int? _stylusPinchSecondaryId;
        private Point _stylusPinchPrimaryPos;
        private Point _stylusPinchSecondaryPos;
        private double _stylusPinchLastDistance;
        private Point _stylusPinchLastMidpoint;
        private const double MinStylusPinchDistancePx = 100.0;
        private const double MaxStylusPinchTranslationPerFramePx = 40.0;
        private bool _stylusPinchArmed;
        private int _stylusPinchArmCandidateFrames;
        private long _stylusPinchBaselineTimestampMs;
        private const long StylusPinchArmWindowMs = 250;
        private const int StylusPinchArmConsecutiveFramesNeeded = 3;
        private bool _stylusPinchPrimaryHasMoved;
        private bool _stylusPinchSecondaryHasMoved;
        private Point _stylusPinchPrimaryStartPos;
        private Point _stylusPinchSecondaryStartPos;
        private const double StylusPinchMinOwnMovementPx = 20.0;
        private const double StylusPinchArmThresholdPx = 35.0;
        private int? _lastManipulationManipulatorCount;
        private int _lastManipulationConsecutiveDiscards;
        private const int ManipulationSustainedFlickerThreshold = 3;
        private bool _isInkSuppressedForPinch = false;
        #endregion

        #region Content layer pan

        private bool _isPanning;
        private Point _panStartMouse;
        private double _panStartTranslateX;
        private double _panStartTranslateY;

        #endregion

        #region Annotation Toolbox integration
        /// <summary>
        /// _subscribedTool remembers which tool currently carries this control's handlers. This
        /// lets them be detached after the toolbox has already switched its ActiveTool.
        /// </summary>
        private AnnotationToolbox? _toolbox;
        private IAnnotationTool? _subscribedTool;
        private Rectangle? _boxDragVisual;
        private Point? _boxDragStart;

        private Ellipse? _eraserCursorVisual;

        /// <summary>
        /// Delay of the second, one-shot renderer flush scheduled in Loaded.
        /// </summary>
        private const int GuaranteedInkFlushDelayMs = 400;

        private Polyline? _shapePreviewVisual;

        private ShapeTool? _shapePreviewTool;
        private Point _shapePreviewStart;
        private bool _loggedLeakedShapePreview;

        #endregion
        private Polyline? _lassoPreviewVisual;
        private LassoSelectTool? _lassoPreviewTool;

        private bool _lastReportedSelectionLocked;

        private Rectangle? _selectionBoundsVisual;

        private const double SelectionHandleSizePx = 18;
        /// <summary>
        /// A dictionary, so each handle position holds at most one rectangle.
        /// </summary>
        private readonly Dictionary<SelectTool.HandlePosition, Rectangle> _selectionHandleVisuals = new();

        /// <summary>
        /// Emptied through ClearGlowStrokes when the control unloads.
        /// </summary>
        private readonly List<GlowStrokeVisual> _glowStrokes = new();

        #region 图片操作（Arrange Image）
        private SlideElement? _arrangedElement;
        private ArrangeDragMode _arrangeDrag = ArrangeDragMode.None;
        private SelectTool.HandlePosition _arrangeHandle = SelectTool.HandlePosition.None;
        private Point _arrangeLastPos;
        private Rect _arrangeStartRect;
        private Rect _arrangePrevRect;
        private SlideElement? _arrangeSelectedOnThisDown;
        private List<Stroke> _arrangeAttachedStrokes = new();
        private enum ArrangeDragMode { None, Move, Resize }
        private const double ArrangeHandleHitRadiusPx = 22;
        private const double MinArrangeSizePx = 20;
        private const double MinArrangeVisiblePx = 60;
        #endregion
        #region 内容层平移

        private bool _contentMoveDragging;
        private Point _contentMoveLastPos;
        private bool _contentMoveChangedAnything;
        private Slide? _contentMoveTargetSlide;
        private StrokeCollection? _contentMoveTargetStrokes;
        private double _contentMoveTotalDx;
        private double _contentMoveTotalDy;

        private int _pendingSuppressedStrokes;
        #endregion

        #region 画布编辑：移动

        /// <summary>
        /// Slide design size. With ResetFitMarginFraction, 5% of it is 96 units wide and 54 high.
        /// </summary>
        private const double SlideWidth = 1920.0;
        private const double SlideHeight = 1080.0;
        private const double ResetFitMarginFraction = 0.05;

        /// <summary>
        /// Ticks call HealStaleFistStateIfNeeded every 150 ms while the control is loaded.
        /// </summary>
        private readonly DispatcherTimer _fistStaleCheckTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// DateTime.MinValue means no fist activity has been recorded yet.
        /// </summary>
        private DateTime _lastFistActivityUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at the same 130 as MinFistEraseDiameterPx.
        /// </summary>
        private double _fistEraseDiameter = 130;

        private Rect _moveStartBoundsPx;
        private const double MinEditorVisiblePx = 60;
        private const double SnapThresholdPx = 8;
        /// <summary>
        /// Hash sets, so each touch device is counted once however many times it is added.
        /// </summary>
        private readonly HashSet<TouchDevice> _fistTouches = new();
        private readonly HashSet<TouchDevice> _activeTouches = new();
        private readonly List<SlideElement> _boundsWatchedMembers = new();

        #endregion

        #region Element visuals and media

        /// <summary>
        /// ContainerFromItem gives null when no container has been generated for the element yet.
        /// The result is also null when the container is not a FrameworkElement, so callers must
        /// handle null.
        /// </summary>
        public FrameworkElement? GetElementVisual(SlideElement element)
            => ElementsItemsControl.ItemContainerGenerator.ContainerFromItem(element) as FrameworkElement;

        private void VideoElement_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement media)
                InitializeVideoElement(media);
        }

        /// <summary>
        /// Calling Play and then Pause right away starts the media opening without leaving it
        /// running. MediaOpened then decides whether it should play.
        /// </summary>
        internal static void InitializeVideoElement(MediaElement media)
        {
            media.Play();
            media.Pause();
        }

        /// <summary>
        /// A Tag of true asks for playback once the media opens. Any other Tag leaves the video
        /// paused and parked at 1 ms.
        /// </summary>
        private void VideoElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is not MediaElement media) return;
            if (media.Tag is bool shouldPlay && shouldPlay)
            {
                media.Play();
                return;
            }
            media.Play();
            media.Pause();
            media.Position = TimeSpan.FromMilliseconds(1);
        }

        /// <summary>
        /// Resetting Tag to false means the next MediaOpened parks the video instead of autoplaying
        /// it. The event is raised only after the rewind.
        /// </summary>
        private void VideoElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is not MediaElement media) return;
            media.Tag = false;
            media.Pause();
            media.Position = TimeSpan.FromMilliseconds(1);
            VideoPlaybackEnded?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? VideoPlaybackEnded;

        private void GifElement_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Image image || image.DataContext is not SlideElement element) return;
            InitializeGifElement(image, element);
        }

        /// <summary>
        /// A GifPlaybackState in Tag marks the image as already set up, so a repeated Loaded does
        /// not start a second load. Tag is set before LoadAsync so that marker is already in place.
        /// A missing path, or a path whose file does not exist, leaves the image untouched.
        /// </summary>
        internal static void InitializeGifElement(Image image, SlideElement element)
        {
            if (image.Tag is GifPlaybackState || element.ImagePath == null) return;
            var path = App.Core.Services.WorkingMediaLocator.ResolveAbsolutePath(element.ImagePath);
            if (path == null || !System.IO.File.Exists(path)) return;
            var playback = new GifPlaybackState(image);
            image.Tag = playback;
            playback.LoadAsync(path);
        }

        #endregion

        public System.Windows.Controls.InkCanvas AnnotationCanvas => AnnotationInkCanvas;

        public void FlushInkRenderer() => AnnotationInkCanvas.FlushRendererIfIdle();

        #region Annotation toolbox integration

        /// <summary>
        /// Handlers are removed from the old toolbox before it is replaced, so it stops calling
        /// into this control. Setting null detaches everything. SyncToolSubscriptions then drops
        /// the tool handlers, because the active tool becomes null.
        /// </summary>
        public AnnotationToolbox? Toolbox
        {
            get => _toolbox;
            set
            {
                if (_toolbox != null)
                {
                    _toolbox.ToolActivated -= OnToolActivated;
                    _toolbox.LassoSelect.SelectionCompleted -= OnLassoSelectionCompleted;
                }
                _toolbox = value;
                if (_toolbox != null)
                {
                    AnnotationInkCanvas.SetToolbox(_toolbox);
                    _toolbox.ToolActivated += OnToolActivated;
                    _toolbox.LassoSelect.SelectionCompleted += OnLassoSelectionCompleted;
                }
                SyncToolSubscriptions();
            }
        }

        /// <summary>
        /// The opacity goes 1.0 → 0.15 → 1.0 in 300 ms, and this runs twice for about 600 ms in
        /// total. It ends back at full opacity. Nothing happens when no bounds visual exists.
        /// </summary>
        private void OnLassoSelectionCompleted(object? sender, EventArgs e)
        {
            if (_selectionBoundsVisual == null) return;
            var pulse = new DoubleAnimation
            {
                From = 1.0,
                To = 0.15,
                Duration = TimeSpan.FromMilliseconds(150),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            };
            _selectionBoundsVisual.BeginAnimation(UIElement.OpacityProperty, pulse);
        }

        public Guid? SessionPartId { get; set; }

        /// <summary>
        /// Leaving the select tool only clears the arranged element fields. It does not call
        /// ClearArrangedElement.
        /// </summary>
        private void OnToolActivated(object? sender, EventArgs e)
        {
            SyncToolSubscriptions();
            EndBoxDragVisual();
            HideEraserCursorVisual();
            if (_toolbox?.ActiveTool is not SelectTool)
            {
                _arrangedElement = null;
                _arrangeDrag = ArrangeDragMode.None;
            }
            UpdateSelectionVisualOverlay();
        }

        /// <summary>
        /// Every handler is removed from the old tool before handlers are added to the new one. If
        /// the same tool is activated again, it ends with one subscription per event, not two. A
        /// tool that implements several of the checked types gets every matching handler.
        /// </summary>
        private void SyncToolSubscriptions()
        {
            if (_subscribedTool is IErasesStrokes oldEraser)
                oldEraser.StrokesErased -= OnStrokesErased;
            if (_subscribedTool is SelectTool oldSelect)
                oldSelect.SelectionVisualChanged -= OnSelectionVisualChanged;
            if (_subscribedTool is ShapeTool oldShape)
                oldShape.ShapeCompleted -= OnShapeCompleted;

            _subscribedTool = _toolbox?.ActiveTool;

            if (_subscribedTool is IErasesStrokes newEraser)
                newEraser.StrokesErased += OnStrokesErased;
            if (_subscribedTool is SelectTool newSelect)
                newSelect.SelectionVisualChanged += OnSelectionVisualChanged;
            if (_subscribedTool is ShapeTool newShape)
                newShape.ShapeCompleted += OnShapeCompleted;

            ResyncAllStrokeTags();
        }

        /// <summary>
        /// Stroke i is paired with annotation i, which relies on both collections staying in the
        /// same order. Only the shorter count is tagged. For example, with 5 strokes and 3
        /// annotations, strokes 3 and 4 keep whatever tags they had.
        /// </summary>
        private void ResyncAllStrokeTags()
        {
            if (Slide == null) return;
            var strokes = AnnotationInkCanvas.Strokes;
            var annotations = Slide.Annotations;
            int count = Math.Min(strokes.Count, annotations.Count);
            for (int i = 0; i < count; i++)
            {
                AnnotationStrokeConverter.TagStrokeId(strokes[i], annotations[i].Id);
                AnnotationStrokeConverter.SetLocked(strokes[i], annotations[i].IsLocked);
            }
        }

        private void OnStrokesErased(object? sender, ErasedStrokesEventArgs e)
        {
            if (Slide == null) return;
            // The tags are refreshed first so the Ids read below match the current models.
            ResyncAllStrokeTags();

            var removedModels = new List<AnnotationStroke>();
            var removedStrokes = new List<Stroke>();
            // A removed stroke is taken off the canvas only when its Id maps to a model. Strokes
            // with no matching model are skipped.
            foreach (var stroke in e.Removed)
            {
                var strokeId = AnnotationStrokeConverter.GetStrokeId(stroke);
                var model = strokeId.HasValue
                    ? Slide.Annotations.FirstOrDefault(a => a.Id == strokeId.Value)
                    : null;
                if (model == null) continue;
                AnnotationInkCanvas.Strokes.Remove(stroke);
                Slide.Annotations.Remove(model);
                removedModels.Add(model);
                removedStrokes.Add(stroke);
            }
            // When nothing matched, the method returns before the Added pieces are handled, and no
            // undo record is pushed.
            if (removedModels.Count == 0) return;

            _toolbox?.Select.RemoveFromSelection(removedStrokes);

            var addedModels = new List<AnnotationStroke>();
            // The pieces that remain after a partial erase become new, unlocked models. Each is
            // appended to both collections at the same time, which keeps the index pairing used by
            // ResyncAllStrokeTags.
            foreach (var piece in e.Added)
            {
                var model = AnnotationStrokeConverter.ToModel(piece, Slide.Id, SessionPartId);
                AnnotationStrokeConverter.TagStrokeId(piece, model.Id);
                AnnotationStrokeConverter.SetLocked(piece, false);
                Slide.Annotations.Add(model);
                AnnotationInkCanvas.Strokes.Add(piece);
                addedModels.Add(model);
            }

            // When pieces were added, a single partial-erase record covers both the removed and
            // the added models. Otherwise a plain erase record is pushed.
            if (addedModels.Count > 0)
            {
                _toolbox?.UndoManager.PushPartialErase(Slide.Id, removedModels, addedModels);
                return;
            }
            _toolbox?.UndoManager.PushErase(Slide.Id, removedModels);
        }

        /// <summary>
        /// The stroke and its new model are appended together to keep the index pairing. A single
        /// add record is pushed for undo.
        /// </summary>
        private void OnShapeCompleted(object? sender, Stroke stroke)
        {
            if (Slide == null) return;
            var model = AnnotationStrokeConverter.ToModel(stroke, Slide.Id, SessionPartId);
            AnnotationStrokeConverter.TagStrokeId(stroke, model.Id);
            AnnotationStrokeConverter.SetLocked(stroke, model.IsLocked);
            Slide.Annotations.Add(model);
            AnnotationInkCanvas.Strokes.Add(stroke);
            _toolbox?.UndoManager.PushAdd(Slide.Id, model);
        }

        /// <summary>
        /// With strokes selected, the lock state applies to all of them. If any stroke is unlocked,
        /// all are locked, and they are unlocked only when every one is already locked. For
        /// example, with 3 selected and 1 unlocked, all 3 become locked. With no stroke selected,
        /// the arranged element's lock is flipped and copied to its attached strokes.
        /// </summary>
        public void ToggleLockOnSelection()
        {
            if (Slide == null) return;
            ResyncAllStrokeTags();

            IReadOnlyList<Stroke> selected = _toolbox?.Select.SelectedStrokes ?? Array.Empty<Stroke>();
            ToolbarFreezeDiagnosticLog.Log($"ToggleLockOnSelection SelectedCount={selected.Count}");

            if (selected.Count == 0)
            {
                var element = _arrangedElement;
                if (element == null) return;

                element.IsLocked = !element.IsLocked;
                // The lock value is copied to each attached stroke and to its model, so the ink
                // and the saved annotation agree.
                var attached = GetStrokesAttachedTo(element, true);
                ToolbarFreezeDiagnosticLog.Log($"ToggleLockOnSelection element IsLocked={element.IsLocked} attachedStrokes={attached.Count}");
                foreach (var stroke in attached)
                {
                    AnnotationStrokeConverter.SetLocked(stroke, element.IsLocked);
                    var strokeId = AnnotationStrokeConverter.GetStrokeId(stroke);
                    var model = strokeId.HasValue
                        ? Slide.Annotations.FirstOrDefault(a => a.Id == strokeId.Value)
                        : null;
                    if (model != null)
                        model.IsLocked = element.IsLocked;
                }
                // Any drag still in progress is dropped so a locked element cannot keep moving.
                _arrangeDrag = ArrangeDragMode.None;
                UpdateSelectionVisualOverlay();
                ArrangeEdited?.Invoke(this, EventArgs.Empty);
                return;
            }

            bool shouldLock = selected.Any(s => !AnnotationStrokeConverter.IsLocked(s));
            ToolbarFreezeDiagnosticLog.Log($"ToggleLockOnSelection shouldLock={shouldLock}");
            foreach (var stroke in selected)
            {
                AnnotationStrokeConverter.SetLocked(stroke, shouldLock);
                var strokeId = AnnotationStrokeConverter.GetStrokeId(stroke);
                var model = strokeId.HasValue
                    ? Slide.Annotations.FirstOrDefault(a => a.Id == strokeId.Value)
                    : null;
                ToolbarFreezeDiagnosticLog.Log($"ToggleLockOnSelection stroke id={strokeId} modelFound={model != null} IsLockedAfterSet={AnnotationStrokeConverter.IsLocked(stroke)}");
                if (model != null)
                    model.IsLocked = shouldLock;
            }
            UpdateSelectionVisualOverlay();
        }

        /// <summary>
        /// Nothing happens for locked elements. Media is stopped before the element is removed,
        /// while its visual can still be found.
        /// </summary>
        public void DeleteArrangedElement()
        {
            var element = _arrangedElement;
            if (Slide == null || element == null) return;
            if (element.IsLocked) return;

            var visual = GetElementVisual(element);
            if (visual != null)
                RevealController.StopMedia(visual);

            Slide.Elements.Remove(element);
            _arrangeSelectedOnThisDown = null;
            ClearArrangedElement();
            ArrangeEdited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns null when nothing was toggled. That is the case when there is no arranged
        /// element, it is not a video, it is locked, or it has no visual. Otherwise it returns
        /// false after pausing and true after starting playback.
        /// </summary>
        public bool? ToggleSelectedVideoPlayback()
        {
            var element = _arrangedElement;
            if (element == null || element.Kind != ElementKind.Video || element.IsLocked) return null;

            var visual = GetElementVisual(element);
            if (visual == null) return null;

            if (RevealController.IsVideoPlaying(visual))
            {
                RevealController.PauseMedia(visual);
                return false;
            }
            RevealController.PlayMedia(visual);
            return true;
        }

        /// <summary>
        /// The lookup is deferred to Loaded priority because a newly inserted element may not have
        /// a container yet. If the container still does not exist then, nothing plays.
        /// </summary>
        public void PlayLiveInsertedGif(SlideElement element)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var visual = GetElementVisual(element);
                if (visual != null)
                    RevealController.PlayMedia(visual);
            }));
        }

        private void OnSelectionVisualChanged(object? sender, EventArgs e)
        {
            SyncSelectedStrokesToModel();
            UpdateSelectionVisualOverlay();
        }

        /// <summary>
        /// When there is no toolbox, an empty list is passed, so the sync always gets a collection.
        /// </summary>
        private void SyncSelectedStrokesToModel()
        {
            SyncStrokesToModel(_toolbox?.Select.SelectedStrokes ?? Array.Empty<Stroke>());
        }

        #endregion

        #region Fist erase

        private const double FistContactThresholdPx = 70;
        /// <summary>
        /// Matches the starting value of _fistEraseDiameter.
        /// </summary>
        private const double MinFistEraseDiameterPx = 130;
        private const double FistEraseSizeScale = 1.5;

        #endregion
    }
}
