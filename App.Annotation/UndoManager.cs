using System;
using System.Collections.Generic;
using App.Core.Models;

namespace App.Annotation;

/// <summary>
/// Undo and redo history kept apart for each slide, so Ctrl+Z on one slide never reverts a change
/// made on another. Each push stores the entry that undoes the change with the one that redoes it.
/// </summary>
public class UndoManager
{
    private readonly Dictionary<Guid, Stack<(UndoEntry Undo, UndoEntry Redo)>> _undo = new();
    private readonly Dictionary<Guid, Stack<(UndoEntry Undo, UndoEntry Redo)>> _redo = new();

    public void PushAdd(Guid slideId, AnnotationStroke stroke)
    {
        var strokes = new[] { stroke };
        Push(slideId,
            new UndoEntry { Kind = UndoKind.Erase, Strokes = strokes },
            new UndoEntry { Kind = UndoKind.Add, Strokes = strokes });
    }

    public void PushErase(Guid slideId, IReadOnlyList<AnnotationStroke> removed)
    {
        Push(slideId,
            new UndoEntry { Kind = UndoKind.Add, Strokes = removed },
            new UndoEntry { Kind = UndoKind.Erase, Strokes = removed });
    }

    public void PushPartialErase(Guid slideId, IReadOnlyList<AnnotationStroke> removed, IReadOnlyList<AnnotationStroke> added)
    {
        Push(slideId,
            new UndoEntry { Kind = UndoKind.UndoPartialErase, Strokes = removed, Fragments = added },
            new UndoEntry { Kind = UndoKind.PartialErase, Strokes = removed, Fragments = added });
    }

    /// <summary>
    /// The transform maps p to p * scale + offset, so its undo scales by 1 / scale and moves by
    /// -offset / scale.
    /// </summary>
    public void PushSlideTransform(Guid slideId, double scale, double offsetX, double offsetY)
    {
        Push(slideId,
            new UndoEntry { Kind = UndoKind.SlideTransform, Scale = 1 / scale, OffsetX = -offsetX / scale, OffsetY = -offsetY / scale },
            new UndoEntry { Kind = UndoKind.SlideTransform, Scale = scale, OffsetX = offsetX, OffsetY = offsetY });
    }

    /// <summary>
    /// Redoing a restore reads the originals from the elements again, so only the undo needs the
    /// snapshots and the removed strokes.
    /// </summary>
    public void PushRestoreOriginal(Guid slideId, IReadOnlyList<AnnotationStroke> removedStrokes, IReadOnlyList<ElementGeometrySnapshot> elementGeometry)
    {
        Push(slideId,
            new UndoEntry { Kind = UndoKind.UndoRestoreOriginal, Strokes = removedStrokes, ElementGeometry = elementGeometry },
            new UndoEntry { Kind = UndoKind.RestoreOriginal, Strokes = removedStrokes, ElementGeometry = elementGeometry });
    }

    public void PushInsertElement(Guid slideId, SlideElement element)
    {
        var elements = new[] { element };
        Push(slideId,
            new UndoEntry { Kind = UndoKind.RemoveElement, Elements = elements },
            new UndoEntry { Kind = UndoKind.InsertElement, Elements = elements });
    }

    /// <summary>
    /// Returns the entry to apply to undo the slide's latest change, or null when there is none.
    /// </summary>
    public UndoEntry? Undo(Guid slideId)
    {
        if (!_undo.TryGetValue(slideId, out var undo) || !undo.TryPop(out var change))
            return null;
        StackFor(_redo, slideId).Push(change);
        return change.Undo;
    }

    /// <summary>
    /// Returns the entry to apply to redo the slide's latest undone change, or null when there is
    /// none.
    /// </summary>
    public UndoEntry? Redo(Guid slideId)
    {
        if (!_redo.TryGetValue(slideId, out var redo) || !redo.TryPop(out var change))
            return null;
        StackFor(_undo, slideId).Push(change);
        return change.Redo;
    }

    private void Push(Guid slideId, UndoEntry undo, UndoEntry redo)
    {
        StackFor(_undo, slideId).Push((undo, redo));
        // A new change makes the undone ones on this slide unreachable.
        if (_redo.TryGetValue(slideId, out var stale))
            stale.Clear();
    }

    private static Stack<(UndoEntry Undo, UndoEntry Redo)> StackFor(
        Dictionary<Guid, Stack<(UndoEntry Undo, UndoEntry Redo)>> stacks, Guid slideId)
    {
        if (!stacks.TryGetValue(slideId, out var stack))
            stacks[slideId] = stack = new Stack<(UndoEntry Undo, UndoEntry Redo)>();
        return stack;
    }
}
