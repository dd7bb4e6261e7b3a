/*
 * Holds one slide item as a set of notifying properties, each backed by its own private field and
 * set through the inherited SetProperty helper. The fields start at their type defaults except the
 * id, which is new for every instance, and the opacity, which starts at 1.0. Beside the current
 * geometry and text metrics it keeps a second, original copy of each, most of them nullable, which
 * ElementGeometrySnapshot pairs with the current values for undo.
 */
using System;
using App.Core.Mvvm;

namespace App.Core.Models
{
    /// <summary>
    /// One item on a slide. It is saved whole into elements.json, so every public property is file
    /// format; geometry is in fractions of the 1920×1080 slide and every setter notifies, since
    /// arranging, undo and reveal change elements that are on screen.
    /// </summary>
    public class SlideElement : ObservableObject
    {
        /// <summary>
        /// A fresh id is drawn for each new instance, so elements built without assigning Id never
        /// collide.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        private Guid _slideId;
        private ElementKind _kind;
        private double _x;
        private double _y;
        private double _width;
        private double _height;
        private double _rotation;
        private int _zIndex;
        private string? _text;
        private double _fontSize;
        private bool _bold;
        private string? _color;
        private string? _fontFamily;
        private double? _lineSpacing;
        private TextAlignKind? _textAlign;
        private TextAnchorKind? _textAnchor;
        private string? _imagePath;
        /// <summary>
        /// Starts fully opaque at 1.0, so an element that never sets Opacity stays visible; every
        /// other numeric field starts at zero.
        /// </summary>
        private double _opacity = 1.0;
        private string? _pathData;
        private string? _fillColor;
        private string? _strokeColor;
        private double? _strokeThickness;
        private int _clickOrder;
        private AnimationType _animation;
        private int _animationDurationMs;
        private bool _isLocked;
        private Guid? _groupId;
        private bool _insertedInPresentMode;
        /// <summary>
        /// The position and size originals are nullable and stay null until set, unlike
        /// _originalFontSize, which has no null state and reads 0 until assigned.
        /// </summary>
        private double? _originalX;
        private double? _originalY;
        private double? _originalWidth;
        private double? _originalHeight;
        private double _originalFontSize;
        private double? _originalLineSpacing;
        private double? _originalStrokeThickness;

        public Guid Id { get => _id; set => SetProperty(ref _id, value); }
        public Guid SlideId { get => _slideId; set => SetProperty(ref _slideId, value); }
        /// <summary>
        /// ArrowLine and Arrow are one ElementKind value, so comparing Kind against either name
        /// gives the same result.
        /// </summary>
        public ElementKind Kind { get => _kind; set => SetProperty(ref _kind, value); }
        /// <summary>
        /// X, Y, Width and Height are fractions of the slide: X = 0.5 puts the left edge at 960 of
        /// 1920 pixels, and Height = 0.25 spans 270 of 1080.
        /// </summary>
        public double X { get => _x; set => SetProperty(ref _x, value); }
        public double Y { get => _y; set => SetProperty(ref _y, value); }
        public double Width { get => _width; set => SetProperty(ref _width, value); }
        public double Height { get => _height; set => SetProperty(ref _height, value); }
        public double Rotation { get => _rotation; set => SetProperty(ref _rotation, value); }
        public int ZIndex { get => _zIndex; set => SetProperty(ref _zIndex, value); }
        public string? Text { get => _text; set => SetProperty(ref _text, value); }
        public double FontSize { get => _fontSize; set => SetProperty(ref _fontSize, value); }
        public bool Bold { get => _bold; set => SetProperty(ref _bold, value); }
        public string? Color { get => _color; set => SetProperty(ref _color, value); }
        public string? FontFamily { get => _fontFamily; set => SetProperty(ref _fontFamily, value); }
        public double? LineSpacing { get => _lineSpacing; set => SetProperty(ref _lineSpacing, value); }
        public TextAlignKind? TextAlign { get => _textAlign; set => SetProperty(ref _textAlign, value); }
        public TextAnchorKind? TextAnchor { get => _textAnchor; set => SetProperty(ref _textAnchor, value); }
        public string? ImagePath { get => _imagePath; set => SetProperty(ref _imagePath, value); }
        public double Opacity { get => _opacity; set => SetProperty(ref _opacity, value); }
        public string? PathData { get => _pathData; set => SetProperty(ref _pathData, value); }
        public string? FillColor { get => _fillColor; set => SetProperty(ref _fillColor, value); }
        public string? StrokeColor { get => _strokeColor; set => SetProperty(ref _strokeColor, value); }
        public double? StrokeThickness { get => _strokeThickness; set => SetProperty(ref _strokeThickness, value); }
        public int ClickOrder { get => _clickOrder; set => SetProperty(ref _clickOrder, value); }
        public AnimationType Animation { get => _animation; set => SetProperty(ref _animation, value); }
        public int AnimationDurationMs { get => _animationDurationMs; set => SetProperty(ref _animationDurationMs, value); }
        public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }
        public Guid? GroupId { get => _groupId; set => SetProperty(ref _groupId, value); }
        public bool InsertedInPresentMode { get => _insertedInPresentMode; set => SetProperty(ref _insertedInPresentMode, value); }
        /// <summary>
        /// These originals are what a restore-original puts back into X, Y, Width, Height,
        /// FontSize, LineSpacing and StrokeThickness; ElementGeometrySnapshot copies both sets
        /// before the restore, so undoing it can return the arranged values.
        /// </summary>
        public double? OriginalX { get => _originalX; set => SetProperty(ref _originalX, value); }
        public double? OriginalY { get => _originalY; set => SetProperty(ref _originalY, value); }
        public double? OriginalWidth { get => _originalWidth; set => SetProperty(ref _originalWidth, value); }
        public double? OriginalHeight { get => _originalHeight; set => SetProperty(ref _originalHeight, value); }
        public double OriginalFontSize { get => _originalFontSize; set => SetProperty(ref _originalFontSize, value); }
        public double? OriginalLineSpacing { get => _originalLineSpacing; set => SetProperty(ref _originalLineSpacing, value); }
        public double? OriginalStrokeThickness { get => _originalStrokeThickness; set => SetProperty(ref _originalStrokeThickness, value); }
    }
}
