using App.Core.Models;
using App.UI.Services;
using App.UI.ViewModels;

namespace App.Tests;

/// <summary>
/// The present view model over a three-slide deck with the app's own in-present editor, as the
/// present window drives it.
/// </summary>
public sealed class PresentViewModelTests
{
    private readonly Deck _deck = new() { DefaultTransition = TransitionType.Fade };
    private readonly SessionPart _part = new() { PartNumber = 1 };
    private readonly List<SlideChangedEventArgs> _changes = new();

    private PresentViewModel Present(params int[][] clickOrders)
    {
        foreach (var orders in clickOrders)
        {
            var slide = new Slide { DeckId = _deck.Id, Order = _deck.Slides.Count };
            foreach (var order in orders)
                slide.Elements.Add(new SlideElement { SlideId = slide.Id, ClickOrder = order });
            _deck.Slides.Add(slide);
        }
        var viewModel = new PresentViewModel(_deck.Slides, _deck, 0, _part, new DeckSlideEditor(_deck));
        viewModel.SlideChanged += (_, e) => _changes.Add(e);
        return viewModel;
    }

    [Fact]
    public void NextAndPreviousWalkRevealStepsBeforeChangingSlide()
    {
        var viewModel = Present(new[] { 0, 1 }, Array.Empty<int>(), Array.Empty<int>());
        _deck.Slides[1].TransitionOverride = TransitionType.SlideLeft;

        viewModel.NextCommand.Execute(null);
        Assert.Equal((0, 1), (viewModel.CurrentSlideIndex, viewModel.RevealStep));
        Assert.Empty(_changes);

        viewModel.NextCommand.Execute(null);
        viewModel.NextCommand.Execute(null);
        Assert.Equal(new[] { TransitionType.SlideLeft, TransitionType.Fade }, _changes.Select(c => c.Transition));
        Assert.Equal(2, _part.LastSlideIndex);

        viewModel.GoToSlide(3);
        viewModel.GoToSlide(-1);
        Assert.Equal(2, _changes.Count);

        // Going back enters the earlier slide fully revealed, then hides its reveal before leaving.
        viewModel.PreviousCommand.Execute(null);
        viewModel.PreviousCommand.Execute(null);
        Assert.Equal((0, 1, 0), (viewModel.CurrentSlideIndex, viewModel.RevealStep, _part.LastSlideIndex));
        viewModel.PreviousCommand.Execute(null);
        Assert.Equal((0, 0, 4), (viewModel.CurrentSlideIndex, viewModel.RevealStep, _changes.Count));
    }

    [Fact]
    public void OnlyASlideAddedInThisLessonCanBeDeleted()
    {
        var viewModel = Present(Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>());
        var original = _deck.Slides.ToList();

        viewModel.DeleteCurrentSlide();
        Assert.Equal(original, _deck.Slides);

        viewModel.InsertBlankSlideAfterCurrent();
        var blank = _deck.Slides[1];
        Assert.True(blank.CreatedBlank);
        Assert.Equal(new[] { 0, 1, 2, 3 }, _deck.Slides.Select(s => s.Order));
        Assert.Equal((1, blank, 1), (viewModel.CurrentSlideIndex, viewModel.CurrentSlide, _part.LastSlideIndex));
        Assert.Equal(TransitionType.None, _changes.Single().Transition);

        viewModel.DeleteCurrentSlide();
        Assert.Equal(original, _deck.Slides);
        Assert.Equal(3, viewModel.SlideCount);
        Assert.Same(original[1], viewModel.CurrentSlide);
    }

    [Fact]
    public void PreviousHidesTheFirstRevealInsteadOfLeavingTheSlide()
    {
        var viewModel = Present(Array.Empty<int>(), new[] { 1, 1 });
        viewModel.GoToSlide(1);
        viewModel.NextCommand.Execute(null);

        viewModel.PreviousCommand.Execute(null);
        Assert.Equal((1, 0, 1), (viewModel.CurrentSlideIndex, viewModel.RevealStep, _changes.Count));
    }
}
