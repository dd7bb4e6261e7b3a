using System;

namespace App.Annotation;

/// <summary>
/// An element's geometry and text metrics beside their saved originals, taken before a
/// restore-original so that undoing it can put the arranged values back.
/// </summary>
public sealed record ElementGeometrySnapshot(
    Guid ElementId,
    double X,
    double Y,
    double Width,
    double Height,
    double OriginalX,
    double OriginalY,
    double OriginalWidth,
    double OriginalHeight,
    double FontSize,
    double OriginalFontSize,
    double? LineSpacing,
    double? OriginalLineSpacing,
    double? StrokeThickness,
    double? OriginalStrokeThickness);
