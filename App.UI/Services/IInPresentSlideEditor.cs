using App.Core.Models;

namespace App.UI.Services;

/// <summary>
/// Edits the deck behind a presentation while it runs; the present view model keeps its own copy
/// of the slide list, so the deck itself changes only through here.
/// </summary>
public interface IInPresentSlideEditor
{
    /// <summary>Adds a blank slide after <paramref name="index"/>; null when refused.</summary>
    Slide? InsertBlankSlideAfter(int index);

    /// <summary>Removes a slide from the deck; false when refused.</summary>
    bool DeleteSlideForPresent(Slide slide);

    /// <summary>
    /// Adds a picture, video or GIF file to the slide; null with <paramref name="error"/> set to
    /// show a warning, null with no error to fail silently.
    /// </summary>
    SlideElement? InsertMediaElementForPresent(Slide slide, string filePath, out string? error);

    /// <summary>Tells the host that the deck changed in place (fill colour, arrangement).</summary>
    void NotifyDeckEdited();
}
