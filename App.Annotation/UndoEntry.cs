using System;
using System.Collections.Generic;
using App.Core.Models;

namespace App.Annotation;

/// <summary>
/// One change for the slide canvas to apply now: <see cref="UndoManager"/> hands back the inverse
/// of what was pushed on undo and the change itself on redo. The lists hold the pushed instances,
/// since the canvas removes models by reference.
/// </summary>
public class UndoEntry
{
    public UndoKind Kind { get; init; }

    /// <summary>
    /// Never null, so the canvas can walk it for every kind.
    /// </summary>
    public IReadOnlyList<AnnotationStroke> Strokes { get; init; } = Array.Empty<AnnotationStroke>();

    /// <summary>
    /// The pieces a partial erase left behind.
    /// </summary>
    public IReadOnlyList<AnnotationStroke>? Fragments { get; init; }

    public IReadOnlyList<SlideElement>? Elements { get; init; }

    /// <summary>
    /// Element geometry from before a restore-original, which undoing it puts back.
    /// </summary>
    public IReadOnlyList<ElementGeometrySnapshot>? ElementGeometry { get; init; }

    /// <summary>
    /// Slide transform mapping each point p to p * Scale + (OffsetX, OffsetY).
    /// </summary>
    public double Scale { get; init; } = 1;
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
}
