using System;
using System.Linq;
using App.Core.Models;

namespace App.UI.Services;

/// <summary>
/// Picks the class part a presentation runs as, keeping the promise of the present window's exit
/// prompt: a paused part continues where it stopped, an ended part is followed by the next part at
/// the next slide. It holds no WPF type, so the choice can be tested without a window.
/// </summary>
public static class ClassSessionPlanner
{
    /// <summary>
    /// A new part is added to the deck's last session (a new session when there is none), so
    /// autosave and the deck summary see it from the first slide; IsNewPart is false for a resume.
    /// </summary>
    public static (SessionPart Part, int StartSlideIndex, bool IsNewPart) StartOrResume(Deck deck)
    {
        var lastSlide = Math.Max(deck.Slides.Count - 1, 0);
        var session = deck.Sessions.LastOrDefault();
        var lastPart = session?.Parts.LastOrDefault();
        if (lastPart is { EndedUtc: null })
            return (lastPart, Math.Clamp(lastPart.LastSlideIndex, 0, lastSlide), false);

        if (session == null)
        {
            session = new ClassSession();
            deck.Sessions.Add(session);
        }
        var start = lastPart == null ? 0 : Math.Clamp(lastPart.LastSlideIndex + 1, 0, lastSlide);
        var part = new SessionPart { PartNumber = (lastPart?.PartNumber ?? 0) + 1, LastSlideIndex = start };
        session.Parts.Add(part);
        return (part, start, true);
    }
}
