/*
 * Declares the bindable state of the slide canvas, the drawing brushes and timing constants it
 * uses, and how the selected elements are resized from four corner thumbs. Each thumb handler adds
 * its drag delta to running totals and passes them to ApplyResize, which scales every member's
 * rectangle from the snapshot taken when the resize began, not from its current position. Elements
 * are then given a view through a template selector that maps each element kind to a named
 * resource, and undo of arrange operations is carried by a small event-args type that holds
 * element and rectangle pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Annotation = App.Annotation;
using App.Core.Models;
using WpfCursors = System.Windows.Input.Cursors;
using WpfPoint = System.Windows.Point;
using WpfPolyLineSegment = System.Windows.Media.PolyLineSegment;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace App.UI.Views
{
    public partial class SlideCanvas : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Changing the bound slide runs OnSlideChanged; the default is null.
        /// </summary>
        public static readonly DependencyProperty SlideProperty =
            DependencyProperty.Register(nameof(Slide), typeof(Slide), typeof(SlideCanvas),
                new PropertyMetadata(null, OnSlideChanged));

        public static readonly DependencyProperty IsEditableProperty =
            DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(SlideCanvas),
                new PropertyMetadata(false));

        public static readonly DependencyProperty RestorePersistedZoomProperty =
            DependencyProperty.Register(nameof(RestorePersistedZoom), typeof(bool), typeof(SlideCanvas),
                new PropertyMetadata(false));

        /// <summary>
        /// Setting a new selected element runs OnSelectedElementChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedElementProperty =
            DependencyProperty.Register(nameof(SelectedElement), typeof(SlideElement), typeof(SlideCanvas),
                new PropertyMetadata(null, OnSelectedElementChanged));

        /// <summary>
        /// The four selection-rectangle properties are registered by string name and all start at
        /// zero.
        /// </summary>
        public static readonly DependencyProperty SelectionLeftProperty =
            DependencyProperty.Register("SelectionLeft", typeof(double), typeof(SlideCanvas),
                new PropertyMetadata(0d));

        public static readonly DependencyProperty SelectionTopProperty =
            DependencyProperty.Register("SelectionTop", typeof(double), typeof(SlideCanvas),
                new PropertyMetadata(0d));

        public static readonly DependencyProperty SelectionWidthProperty =
            DependencyProperty.Register("SelectionWidth", typeof(double), typeof(SlideCanvas),
                new PropertyMetadata(0d));

        public static readonly DependencyProperty SelectionHeightProperty =
            DependencyProperty.Register("SelectionHeight", typeof(double), typeof(SlideCanvas),
                new PropertyMetadata(0d));

        /// <summary>
        /// Replacing the whole collection runs OnMultiSelectedElementsChanged.
        /// </summary>
        public static readonly DependencyProperty MultiSelectedElementsProperty =
            DependencyProperty.Register(nameof(MultiSelectedElements), typeof(ObservableCollection<SlideElement>), typeof(SlideCanvas),
                new PropertyMetadata(null, OnMultiSelectedElementsChanged));

        public static readonly DependencyProperty IsSelectionOverlayVisibleProperty =
            DependencyProperty.Register(nameof(IsSelectionOverlayVisible), typeof(bool), typeof(SlideCanvas),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsGridVisibleProperty =
            DependencyProperty.Register(nameof(IsGridVisible), typeof(bool), typeof(SlideCanvas),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ThumbnailDecodeWidthProperty =
            DependencyProperty.Register(nameof(ThumbnailDecodeWidth), typeof(int), typeof(SlideCanvas),
                new PropertyMetadata(0));

        /// <summary>
        /// The fill brushes have low alpha (45 and 40), so boxes drawn with them stay see-through
        /// over the slide.
        /// </summary>
        private static readonly Brush EraseBoxStroke = System.Windows.Media.Brushes.OrangeRed;
        private static readonly Brush EraseBoxFill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(45, 255, 80, 80));
        private static readonly Brush SelectBoxStroke = System.Windows.Media.Brushes.DodgerBlue;
        private static readonly Brush LockedSelectBoxStroke = System.Windows.Media.Brushes.Orange;
        private static readonly Brush SelectBoxFill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 30, 144, 255));
        private static readonly TimeSpan FistStaleTimeout = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// The marker file is checked only once, when the type first initializes, so creating or
        /// deleting it later has no effect until the app restarts.
        /// </summary>
        private static readonly bool VerboseMoveLogging = File.Exists(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NTClass", "verbose_input_log.on"));
        private static readonly Duration ZoomAnimationDuration = new(TimeSpan.FromMilliseconds(150));

        /// <summary>
        /// Returns the tool's inverted flag, or null for tools that have none.
        /// </summary>
        internal static bool? GetInvertedFlag(object tool) => tool switch
        {
            App.Annotation.PenTool pt => pt.IsInvertedActive,
            App.Annotation.BrushPenTool bt => bt.IsInvertedActive,
            App.Annotation.SmallTipTool st => st.IsInvertedActive,
            _ => null
        };

        /// <summary>
        /// dLeft and dTop move the top and left edges, while dRight and dBottom move the right and
        /// bottom edges. All of them are offsets from _resizeStartBounds, so each member keeps its
        /// start position and size relative to the group.
        /// </summary>
        private void ApplyResize(double dLeft, double dTop, double dRight, double dBottom)
        {
            if (_resizeMembers.Count == 0) return;
            double sx = _resizeStartBounds.Left + dLeft;
            double sy = _resizeStartBounds.Top + dTop;
            double sw = _resizeStartBounds.Width - dLeft + dRight;
            double sh = _resizeStartBounds.Height - dTop + dBottom;
            // A drag that would make the group narrower or shorter than 0.01 changes nothing and
            // returns early. Members then stay at their last valid size rather than flipping past
            // the opposite edge.
            if (sw < 0.01 || sh < 0.01) return;

            foreach (var member in _resizeMembers)
            {
                // Each member's Id must be a key in _resizeStartRects, or this indexer throws.
                var start = _resizeStartRects[member.Id];
                // Worked example: with start bounds Left 0.2 and Width 0.4, and a member at X 0.3
                // with Width 0.2, dLeft 0.1 gives sx 0.3 and sw 0.3. Then fx is 0.25 and fw is
                // 0.5, so X becomes 0.375 and Width becomes 0.15. If the start width is zero, fx
                // is 0 and fw is 1.
                double fx = _resizeStartBounds.Width > 0 ? (start.X - _resizeStartBounds.Left) / _resizeStartBounds.Width : 0;
                double fy = _resizeStartBounds.Height > 0 ? (start.Y - _resizeStartBounds.Top) / _resizeStartBounds.Height : 0;
                double fw = _resizeStartBounds.Width > 0 ? start.Width / _resizeStartBounds.Width : 1;
                double fh = _resizeStartBounds.Height > 0 ? start.Height / _resizeStartBounds.Height : 1;
                member.X = sx + fx * sw;
                member.Y = sy + fy * sh;
                member.Width = fw * sw;
                member.Height = fh * sh;
            }
            // This runs once, after every member has been moved.
            UpdateSelectionBounds();
        }

        private void TopLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Deltas are summed rather than applied to the current rectangles, so ApplyResize
            // always rebuilds from the start snapshot and rounding does not build up over many
            // drag events.
            if (_resizeMembers.Count == 0) return;
            // Thumb deltas are divided by SlideWidth and SlideHeight and
            // summed across the drag, so they share units with the element rects.
            _resizeAccumDx += e.HorizontalChange / SlideWidth;
            _resizeAccumDy += e.VerticalChange / SlideHeight;
            // The top-left thumb moves the left and top edges, so a positive drag shrinks the
            // group.
            ApplyResize(_resizeAccumDx, _resizeAccumDy, 0, 0);
        }

        private void BottomRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_resizeMembers.Count == 0) return;
            _resizeAccumDx += e.HorizontalChange / SlideWidth;
            _resizeAccumDy += e.VerticalChange / SlideHeight;
            // The bottom-right thumb moves the right and bottom edges, so a positive drag grows
            // the group.
            ApplyResize(0, 0, _resizeAccumDx, _resizeAccumDy);
        }

        private void TopRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_resizeMembers.Count == 0) return;
            _resizeAccumDx += e.HorizontalChange / SlideWidth;
            _resizeAccumDy += e.VerticalChange / SlideHeight;
            // The top-right thumb moves the top edge with the vertical total and the right edge
            // with the horizontal total.
            ApplyResize(0, _resizeAccumDy, _resizeAccumDx, 0);
        }

        private void BottomLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_resizeMembers.Count == 0) return;
            _resizeAccumDx += e.HorizontalChange / SlideWidth;
            _resizeAccumDy += e.VerticalChange / SlideHeight;
            // The bottom-left thumb moves the left edge with the horizontal total and the bottom
            // edge with the vertical total.
            ApplyResize(_resizeAccumDx, 0, 0, _resizeAccumDy);
        }

        private void RootGrid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The event is raised only in edit mode. It passes null instead of a position because
            // the pointer has left the canvas.
            if (IsEditable)
                EditorCursorMoved?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Each pair links an element to a rectangle, so the arrange step can be undone.
    /// </summary>
    public sealed class ArrangeUndoEventArgs(IReadOnlyList<(SlideElement Element, Rect Rect)> items) : EventArgs
    {
        public IReadOnlyList<(SlideElement Element, Rect Rect)> Items { get; } = items;
    }

    public class SlideElementTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            // Items that are not slide elements, and containers that are not framework elements,
            // go to the base selector.
            if (item is not SlideElement element || container is not FrameworkElement fe)
                return base.SelectTemplate(item, container);

            // Kinds not listed here get a null key and use the base selector.
            string? key = element.Kind switch
            {
                ElementKind.Text => "TextElementTemplate",
                ElementKind.Image => "ImageElementTemplate",
                ElementKind.Rectangle => "RectangleElementTemplate",
                ElementKind.Line => "LineElementTemplate",
                ElementKind.Arrow => "ArrowElementTemplate",
                ElementKind.Path => "PathElementTemplate",
                ElementKind.Video => "VideoElementTemplate",
                ElementKind.Gif => "GifElementTemplate",
                _ => null
            };
            // TryFindResource searches up from the container's resources. If the key is missing or
            // is not a DataTemplate, the base selector is used.
            return (key != null ? fe.TryFindResource(key) as DataTemplate : null)
                   ?? base.SelectTemplate(item, container);
        }
    }
}
