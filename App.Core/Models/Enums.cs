namespace App.Core.Models
{
    /// <summary>
    /// Stored as a number in saved strokes: Pen, Brush, SmallTip and Highlighter keep their values.
    /// Some files name one tool two ways, so BrushPen, Shapes and LassoSelect are aliases.
    /// </summary>
    public enum ToolType
    {
        Pen,
        Brush,
        SmallTip,
        Highlighter,
        Eraser,
        AreaEraser,
        Select,
        Shape,
        Lasso,
        Move,
        FountainPen,
        PixelEraser,
        BrushPen = Brush,
        Shapes = Shape,
        LassoSelect = Lasso,
    }

    /// <summary>None changes slides at once; Fade is the default of a loaded deck.</summary>
    public enum TransitionType { None, Fade, SlideLeft, SlideRight, Zoom }

    public enum SlideType { Content }

    /// <summary>
    /// The importer writes ArrowLine and the slide templates read Arrow: one value, two names.
    /// </summary>
    public enum ElementKind { Text, Image, Rectangle, Line, Arrow, Path, Video, Gif, ArrowLine = Arrow }

    /// <summary>How an element enters on its click; None shows it at once.</summary>
    public enum AnimationType { None, Fade, FlyLeft, FlyUp, Zoom }

    public enum TextAlignKind { Left, Center, Right, Justify }

    public enum TextAnchorKind { Top, Center, Bottom }

    public enum AssetKind { Image, Video, Gif }
}
