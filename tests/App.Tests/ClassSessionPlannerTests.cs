using App.Core.Models;
using App.UI.Services;

namespace App.Tests;

/// <summary>
/// The part a presentation runs as, lesson after lesson, as the exit prompt promises it.
/// </summary>
public sealed class ClassSessionPlannerTests
{
    [Fact]
    public void PausedPartResumesAndEndedPartIsFollowedByTheNextAtTheNextSlide()
    {
        var deck = new Deck();
        for (var i = 0; i < 3; i++) deck.Slides.Add(new Slide { DeckId = deck.Id, Order = i });

        var (first, start, isNew) = ClassSessionPlanner.StartOrResume(deck);
        Assert.Equal((1, 0, true), (first.PartNumber, start, isNew));
        Assert.Same(first, Assert.Single(Assert.Single(deck.Sessions).Parts));

        // "No" at exit pauses: the same part continues from its slide.
        first.LastSlideIndex = 1;
        var resumed = ClassSessionPlanner.StartOrResume(deck);
        Assert.Equal((first, 1, false), resumed);

        // "Yes" ends it: part 2 of the same session starts at the next slide.
        first.EndedUtc = DateTime.UtcNow;
        var (second, secondStart, secondIsNew) = ClassSessionPlanner.StartOrResume(deck);
        Assert.Equal((2, 2, 2, true), (second.PartNumber, second.LastSlideIndex, secondStart, secondIsNew));
        Assert.Equal(new[] { first, second }, Assert.Single(deck.Sessions).Parts);

        // Ended on the last slide, the next part stays on it.
        second.EndedUtc = DateTime.UtcNow;
        var (third, thirdStart, _) = ClassSessionPlanner.StartOrResume(deck);
        Assert.Equal((3, 2), (third.PartNumber, thirdStart));
    }

    [Fact]
    public void StaleResumeIndexIsClampedToTheDeck()
    {
        var deck = new Deck { Slides = { new Slide(), new Slide() } };
        deck.Sessions.Add(new ClassSession { Parts = { new SessionPart { PartNumber = 4, LastSlideIndex = 9 } } });

        var (part, start, isNew) = ClassSessionPlanner.StartOrResume(deck);
        Assert.Equal((4, 1, false), (part.PartNumber, start, isNew));
    }
}
