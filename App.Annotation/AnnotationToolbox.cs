using System;
using System.Windows.Controls;

namespace App.Annotation;

/// <summary>
/// One set of tools shared by the toolbar, every slide canvas and the ink renderer, so a colour or
/// size picked once holds on every slide; hosts compare <see cref="ActiveTool"/> with these
/// instances by reference.
/// </summary>
public class AnnotationToolbox
{
    /// <summary>
    /// Volatile because the brush renderer reads the active tool on the pen thread.
    /// </summary>
    private volatile IAnnotationTool? _activeTool;

    public AnnotationToolbox()
    {
        // The lasso hands its selection to this toolbox's Select tool; without it the lasso
        // selects nothing.
        LassoSelect.Configure(this);
    }

    public PenTool Pen { get; } = new();
    public BrushPenTool BrushPen { get; } = new();
    public SmallTipTool SmallTip { get; } = new();
    public HighlighterTool Highlighter { get; } = new();
    public EraserTool Eraser { get; } = new();
    public AreaEraserTool AreaEraser { get; } = new();
    public SelectTool Select { get; } = new();
    public ShapeTool Shapes { get; } = new();
    public LassoSelectTool LassoSelect { get; } = new();
    public MoveContentTool MoveContent { get; } = new();

    public UndoManager UndoManager { get; } = new();

    /// <summary>
    /// Null until the first Activate call.
    /// </summary>
    public IAnnotationTool? ActiveTool => _activeTool;

    /// <summary>
    /// Raised synchronously by every Activate call, also when the tool was already active, so the
    /// toolbar can re-activate a tool to push a new colour or size and the lasso can adopt its
    /// selection right after the Select tool has been applied.
    /// </summary>
    public event EventHandler? ToolActivated;

    public void ActivatePen() => SetActive(Pen);
    public void ActivateBrushPen() => SetActive(BrushPen);
    public void ActivateSmallTip() => SetActive(SmallTip);
    public void ActivateHighlighter() => SetActive(Highlighter);
    public void ActivateEraser() => SetActive(Eraser);
    public void ActivateAreaEraser() => SetActive(AreaEraser);
    public void ActivateSelect() => SetActive(Select);
    public void ActivateShapes() => SetActive(Shapes);
    public void ActivateLassoSelect() => SetActive(LassoSelect);
    public void ActivateMoveContent() => SetActive(MoveContent);

    /// <summary>
    /// Puts the active tool on a canvas without raising <see cref="ToolActivated"/>, since the
    /// ToolActivated handlers call this themselves.
    /// </summary>
    public void Apply(InkCanvas inkCanvas)
    {
        _activeTool?.Activate(inkCanvas);
    }

    private void SetActive(IAnnotationTool tool)
    {
        _activeTool = tool;
        ToolActivated?.Invoke(this, EventArgs.Empty);
    }
}
