using App.Annotation;
using App.Core.Models;

namespace App.Tests;

public sealed class UndoManagerTests
{
    private readonly UndoManager _undo = new();
    private readonly Guid _slide = Guid.NewGuid();

    [Fact]
    public void StrokeChangesUndoToTheirInverseAndRedoToThemselves()
    {
        var drawn = new AnnotationStroke();
        var erased = new List<AnnotationStroke> { new() };
        var cut = new List<AnnotationStroke> { new() };
        var pieces = new List<AnnotationStroke> { new(), new() };
        _undo.PushAdd(_slide, drawn);
        _undo.PushErase(_slide, erased);
        _undo.PushPartialErase(_slide, cut, pieces);

        var undoCut = _undo.Undo(_slide)!;
        Assert.Equal(UndoKind.UndoPartialErase, undoCut.Kind);
        Assert.Same(cut, undoCut.Strokes);
        Assert.Same(pieces, undoCut.Fragments);
        var undoErase = _undo.Undo(_slide)!;
        Assert.Equal(UndoKind.Add, undoErase.Kind);
        Assert.Same(erased, undoErase.Strokes);
        var undoAdd = _undo.Undo(_slide)!;
        Assert.Equal(UndoKind.Erase, undoAdd.Kind);
        Assert.Same(drawn, Assert.Single(undoAdd.Strokes));
        Assert.Null(_undo.Undo(_slide));

        Assert.Equal(UndoKind.Add, _undo.Redo(_slide)!.Kind);
        Assert.Equal(UndoKind.Erase, _undo.Redo(_slide)!.Kind);
        var redoCut = _undo.Redo(_slide)!;
        Assert.Equal(UndoKind.PartialErase, redoCut.Kind);
        Assert.Same(cut, redoCut.Strokes);
        Assert.Same(pieces, redoCut.Fragments);
        Assert.Null(_undo.Redo(_slide));
    }

    [Fact]
    public void UndoingASlideTransformMapsEveryPointBack()
    {
        _undo.PushSlideTransform(_slide, 2, 100, -40);

        var back = _undo.Undo(_slide)!;
        Assert.Equal(UndoKind.SlideTransform, back.Kind);
        // (10, 20) went to (120, 0); the undo must bring it back.
        Assert.Equal(10, 120 * back.Scale + back.OffsetX, 9);
        Assert.Equal(20, 0 * back.Scale + back.OffsetY, 9);

        var again = _undo.Redo(_slide)!;
        Assert.Equal((2d, 100d, -40d), (again.Scale, again.OffsetX, again.OffsetY));
    }

    [Fact]
    public void AnInsertedElementIsRemovedOnUndoAndInsertedOnRedo()
    {
        var element = new SlideElement();
        _undo.PushInsertElement(_slide, element);

        var undo = _undo.Undo(_slide)!;
        Assert.Equal(UndoKind.RemoveElement, undo.Kind);
        Assert.Same(element, Assert.Single(undo.Elements!));
        var redo = _undo.Redo(_slide)!;
        Assert.Equal(UndoKind.InsertElement, redo.Kind);
        Assert.Same(element, Assert.Single(redo.Elements!));
    }

    [Fact]
    public void HistoryIsKeptPerSlideAndANewChangeDropsOnlyThatSlidesRedo()
    {
        var other = Guid.NewGuid();
        _undo.PushAdd(_slide, new AnnotationStroke());
        _undo.PushAdd(other, new AnnotationStroke());
        Assert.NotNull(_undo.Undo(_slide));
        Assert.Null(_undo.Undo(_slide));
        Assert.NotNull(_undo.Undo(other));

        _undo.PushErase(_slide, new List<AnnotationStroke>());

        Assert.Null(_undo.Redo(_slide));
        Assert.NotNull(_undo.Redo(other));
    }
}
