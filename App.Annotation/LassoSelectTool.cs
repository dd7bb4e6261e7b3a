using System.Windows;
using System.Windows.Controls;
using App.Core.Models;

namespace App.Annotation;

/// <summary>
/// Collects a freehand path while dragging and, on release, hands strokes lying wholly inside it to
/// the Select tool.
/// </summary>
public class LassoSelectTool : IAnnotationTool
{
    private const double MinPointSpacingPx = 4.0;
    /// <summary>
    /// A shorter path encloses no area; it needs the down point plus two moves at least 4 px apart.
    /// </summary>
    private const int MinPointsForSelection = 3;
    // Percentage of a stroke that must lie INSIDE the lasso path for the stroke
    // to be selected — 100% (strictly every point).
    private const int HitTestPercentageWithinLasso = 100;

    private readonly List<Point> _path = new();
    private bool _isDragging;
    private AnnotationToolbox? _toolbox;

    public ToolType Tool => ToolType.Lasso;

    /// <summary>
    /// Raised after the lasso actually selects at least one stroke at pointer-up and the
    /// selection has been handed to the toolbox's Select tool.
    /// </summary>
    public event EventHandler? SelectionCompleted;

    public IReadOnlyList<Point> PathPoints => _path;
    public bool IsDragging => _isDragging;

    public void Configure(AnnotationToolbox toolbox)
    {
        _toolbox = toolbox;
    }

    public void Activate(InkCanvas inkCanvas)
    {
        _path.Clear();
        _isDragging = false;
        inkCanvas.EditingMode = InkCanvasEditingMode.None;
    }

    public void CancelInteraction()
    {
        _path.Clear();
        _isDragging = false;
    }

    public void OnPointerDown(InkCanvas inkCanvas, Point position)
    {
        if (_isDragging)
        {
            return; // already tracking — ignore a stray down event mid-drag
        }

        _path.Clear();
        _path.Add(position);
        _isDragging = true;
    }

    public void OnPointerMove(InkCanvas inkCanvas, Point position)
    {
        if (!_isDragging)
        {
            return;
        }

        var last = _path[^1];
        var dx = position.X - last.X;
        var dy = position.Y - last.Y;
        // Squared distances avoid a square root; with 4 px spacing a move of 3 px (9 < 16) is
        // dropped.
        if ((dx * dx + dy * dy) < MinPointSpacingPx * MinPointSpacingPx)
        {
            return; // throttle: skip sub-spacing moves, don't flood the path with near-duplicates
        }

        _path.Add(position);
    }

    public void OnPointerUp(InkCanvas inkCanvas, Point position)
    {
        if (!_isDragging)
        {
            return;
        }

        _isDragging = false;

        if (_path.Count < MinPointsForSelection)
        {
            _path.Clear();
            return;
        }

        // The release point is added even if closer than the spacing, then the first point closes
        // the loop.
        _path.Add(position);
        _path.Add(_path[0]);

        var selected = inkCanvas.Strokes
            .Where(s => s.HitTest(_path, HitTestPercentageWithinLasso))
            .ToList();

        // Cleared before the early return so a canceled or empty selection leaves no stale path
        // for PathPoints.
        _path.Clear();

        if (_toolbox == null || selected.Count == 0)
        {
            return;
        }

        // Select must be active before adopting the selection, and SelectionCompleted fires only
        // after both.
        _toolbox.ActivateSelect();
        _toolbox.Select.AdoptSelection(selected);
        SelectionCompleted?.Invoke(this, EventArgs.Empty);
    }
}
