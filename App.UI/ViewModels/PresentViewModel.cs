/*
 * Tracks a running presentation: the slide list, the current slide index and the reveal step
 * within that slide. Next and Previous step through a slide's click orders via RevealController
 * before moving between slides. Every move except a delete goes through GoToSlide, which updates
 * the index, the reveal step and ActivePart.LastSlideIndex, then raises SlideChanged with the
 * resolved transition. Slides can be inserted or deleted mid-session through the optional editor,
 * and ids of added slides decide what may be edited or deleted.
 */
using System.Collections.Generic;
using System.Linq;
using App.Annotation;
using App.Core.Models;
using App.Core.Mvvm;
using App.Core.Services;
using App.Presentation;
using App.UI.Services;

namespace App.UI.ViewModels;

public class PresentViewModel : ObservableObject, IHostsAssetLibrary
{
    /// <summary>
    /// Replaced by a new list on insert or delete instead of being changed in place, so a list
    /// obtained earlier from Slides keeps its old contents.
    /// </summary>
    private List<Slide> _slides;
    private readonly Deck _deck;
    /// <summary>
    /// Can hold null despite the null-forgiving assignment, and the members that use it check for
    /// null first.
    /// </summary>
    private readonly IInPresentSlideEditor _slideEditor;
    private int _currentSlideIndex;
    private int _revealStep;
    private bool _isAssetLibraryVisible;
    /// <summary>
    /// Ids of slides inserted during this session. Only these may be deleted.
    /// </summary>
    private readonly HashSet<Guid> _sessionAddedSlideIds = new();

    public int CurrentSlideIndex
    {
        get => _currentSlideIndex;
        private set => SetProperty(ref _currentSlideIndex, value);
    }

    public event EventHandler? ExitRequested;
    public event EventHandler<SlideChangedEventArgs>? SlideChanged;
    public event EventHandler<RevealStepEventArgs>? RevealStepChanged;

    public PresentViewModel(
        IReadOnlyList<Slide> slides,
        Deck deck,
        int startSlideIndex,
        SessionPart activePart,
        IInPresentSlideEditor? slideEditor = null,
        AssetLibraryViewModel? assetLibrary = null)
    {
        _slides = slides.ToList();
        _slideEditor = slideEditor!;
        _deck = deck;
        AssetLibrary = assetLibrary ?? new AssetLibraryViewModel(new AssetLibraryService());
        ShowAssetLibraryCommand = new RelayCommand(() =>
        {
            AssetLibrary.Refresh();
            IsAssetLibraryVisible = true;
        });
        HideAssetLibraryCommand = new RelayCommand(() => IsAssetLibraryVisible = false);
        // The start index is clamped into range, e.g. 9 with five slides becomes 4. An empty list
        // gives 0, and CurrentSlide is then null.
        _currentSlideIndex = _slides.Count == 0 ? 0 : Math.Clamp(startSlideIndex, 0, _slides.Count - 1);
        _revealStep = 0;
        ActivePart = activePart;

        NextCommand = new RelayCommand(Next);
        PreviousCommand = new RelayCommand(Previous);
        // When the current slide is already 0, GoToSlide returns early, so Home does not reset the
        // reveal step there.
        HomeCommand = new RelayCommand(() => GoToSlide(0, useConfiguredTransition: false, enterFullyRevealed: false));
        ExitCommand = new RelayCommand(() => ExitRequested?.Invoke(this, EventArgs.Empty));
    }

    public int RevealStep
    {
        get => _revealStep;
        private set => SetProperty(ref _revealStep, value);
    }

    public int MaxRevealStep => CurrentSlide != null ? RevealController.MaxRevealStep(CurrentSlide) : 0;

    /// <summary>Count of slides in the presentation.</summary>
    public int SlideCount => _slides.Count;

    public IReadOnlyList<Slide> Slides => _slides;

    /// <summary>Index within <see cref="Slides"/>, or -1 if not found.</summary>
    public int IndexOf(Slide? slide) => _slides.IndexOf(slide!);

    public Deck Deck => _deck;

    public SessionPart ActivePart { get; }

    public AssetLibraryViewModel AssetLibrary { get; }

    public bool IsAssetLibraryVisible
    {
        get => _isAssetLibraryVisible;
        private set => SetProperty(ref _isAssetLibraryVisible, value);
    }

    public RelayCommand ShowAssetLibraryCommand { get; }

    public RelayCommand HideAssetLibraryCommand { get; }

    public Slide? CurrentSlide => _currentSlideIndex >= 0 && _currentSlideIndex < _slides.Count
        ? _slides[_currentSlideIndex]
        : null;

    public RelayCommand NextCommand { get; }
    public RelayCommand PreviousCommand { get; }
    public RelayCommand HomeCommand { get; }
    public RelayCommand ExitCommand { get; }

    private void Next()
    {
        var current = CurrentSlide;
        if (current != null)
        {
            // A pending click order on the current slide is used up before any slide change, and
            // the event carries the new step.
            var nextClick = RevealController.NextClickOrder(current, RevealStep);
            if (nextClick != null)
            {
                RevealStep = nextClick.Value;
                RevealStepChanged?.Invoke(this, new RevealStepEventArgs(RevealStep, IsReveal: true));
                return;
            }
        }

        if (_currentSlideIndex < _slides.Count - 1)
            GoToSlide(_currentSlideIndex + 1, useConfiguredTransition: true, enterFullyRevealed: false);
    }

    private void Previous()
    {
        if (RevealStep > 0)
        {
            var current = CurrentSlide;
            if (current != null)
            {
                // With no lower click order the slide goes back to step 0, hiding what is revealed,
                // rather than leaving the slide.
                var previousClick = RevealController.PreviousClickOrder(current, RevealStep) ?? 0;
                // The event reports the step being left, not the new one. Going from step 3 back
                // to a click order of 1 sets RevealStep to 1 but sends Step 3 with IsReveal false.
                var oldStep = RevealStep;
                RevealStep = Math.Max(previousClick, 0);
                RevealStepChanged?.Invoke(this, new RevealStepEventArgs(oldStep, IsReveal: false));
                return;
            }
        }

        // Going back a slide enters it fully revealed, so a further Previous starts hiding that
        // slide's revealed items.
        if (_currentSlideIndex > 0)
            GoToSlide(_currentSlideIndex - 1, useConfiguredTransition: true, enterFullyRevealed: true);
    }

    public void GoToSlide(int index, bool useConfiguredTransition = true, bool enterFullyRevealed = false)
    {
        // Moving to the current index is a no-op that raises no event, as is any out-of-range
        // index.
        if (_slides.Count == 0 || index < 0 || index >= _slides.Count || index == _currentSlideIndex)
            return;

        var oldSlide = CurrentSlide;
        var newSlide = _slides[index];
        // The slide's own override wins over the deck default, and callers that pass false get no
        // transition at all.
        var transition = useConfiguredTransition
            ? newSlide.TransitionOverride ?? _deck.DefaultTransition
            : TransitionType.None;

        DiagnosticLogBuffer.Append("transition_diagnostic.log",
            $"GoToSlide index={index} slideId={newSlide.Id} override={newSlide.TransitionOverride?.ToString() ?? "null"} " +
            $"deckDefault={_deck.DefaultTransition} resolved={transition} useConfigured={useConfiguredTransition}");

        // State is updated before SlideChanged fires, so handlers that read CurrentSlide or
        // RevealStep see the new slide, and InitialRevealStep equals RevealStep.
        CurrentSlideIndex = index;
        RevealStep = enterFullyRevealed ? RevealController.MaxRevealStep(newSlide) : 0;
        ActivePart.LastSlideIndex = index;
        OnPropertyChanged(nameof(CanModifyCurrentSlide));
        OnPropertyChanged(nameof(CanDeleteCurrentSlide));
        SlideChanged?.Invoke(this, new SlideChangedEventArgs(oldSlide, newSlide, transition, RevealStep));
    }

    public bool CanModifyCurrentSlide
    {
        get
        {
            var s = CurrentSlide;
            // A slide may be modified if it was created blank or added during this session, while
            // deletion below requires the latter.
            return s != null && (s.CreatedBlank || _sessionAddedSlideIds.Contains(s.Id));
        }
    }

    public bool CanDeleteCurrentSlide
    {
        get
        {
            var s = CurrentSlide;
            return s != null && _sessionAddedSlideIds.Contains(s.Id);
        }
    }

    public void InsertBlankSlideAfterCurrent()
    {
        // Nothing changes when there is no editor or the editor returns null.
        var created = _slideEditor?.InsertBlankSlideAfter(_currentSlideIndex);
        if (created == null)
            return;

        var list = new List<Slide>(_slides);
        list.Insert(_currentSlideIndex + 1, created);
        _slides = list;
        _sessionAddedSlideIds.Add(created.Id);
        OnPropertyChanged(nameof(SlideCount));
        OnPropertyChanged(nameof(Slides));
        // The index still points at the old current slide, so +1 is the new slide, which is
        // entered without a transition.
        GoToSlide(_currentSlideIndex + 1, useConfiguredTransition: false, enterFullyRevealed: false);
    }

    public void DeleteCurrentSlide()
    {
        var current = CurrentSlide;
        // The last remaining slide is never deleted, and the local list changes only after the
        // editor reports success.
        if (current == null || !CanDeleteCurrentSlide || _slides.Count <= 1)
            return;
        if (_slideEditor == null || !_slideEditor.DeleteSlideForPresent(current))
            return;

        var list = new List<Slide>(_slides);
        list.RemoveAt(_currentSlideIndex);
        _slides = list;
        _sessionAddedSlideIds.Remove(current.Id);
        OnPropertyChanged(nameof(SlideCount));
        OnPropertyChanged(nameof(Slides));

        // For example, deleting index 4 of five slides leaves four, so the index becomes 3.
        // Deleting index 2 keeps 2, which is now the slide that followed.
        var newIndex = Math.Min(_currentSlideIndex, _slides.Count - 1);
        var rebound = _slides[newIndex];
        // Set directly rather than through GoToSlide, which would return early when the index is
        // unchanged and raise no SlideChanged.
        CurrentSlideIndex = newIndex;
        RevealStep = 0;
        ActivePart.LastSlideIndex = newIndex;
        OnPropertyChanged(nameof(CanModifyCurrentSlide));
        OnPropertyChanged(nameof(CanDeleteCurrentSlide));
        SlideChanged?.Invoke(this, new SlideChangedEventArgs(current, rebound, TransitionType.None, RevealStep));
    }

    public SlideElement? InsertMediaOnCurrentSlide(string filePath, out string? error)
    {
        // The error is cleared first, so it is null on every early return.
        error = null;
        var slide = CurrentSlide;
        if (slide == null || _slideEditor == null)
            return null;
        return _slideEditor.InsertMediaElementForPresent(slide, filePath, out error);
    }

    public void SetCurrentSlideBackground(string hex)
    {
        var slide = CurrentSlide;
        if (slide == null || !CanModifyCurrentSlide)
            return;
        // The colour is written to the slide model, and then the editor, if present, is told that
        // the deck changed.
        slide.BackgroundColor = hex;
        _slideEditor?.NotifyDeckEdited();
    }

    public void NotifyCurrentSlideArranged()
    {
        _slideEditor?.NotifyDeckEdited();
    }
}

/// <summary>
/// Carries the slides shown before and after a change, the transition to play and the reveal step
/// at which the new slide starts.
/// </summary>
public sealed class SlideChangedEventArgs : EventArgs
{
    public Slide? OldSlide { get; }
    public Slide NewSlide { get; }
    public TransitionType Transition { get; }
    public int InitialRevealStep { get; }

    public SlideChangedEventArgs(Slide? oldSlide, Slide newSlide, TransitionType transition, int initialRevealStep)
    {
        OldSlide = oldSlide;
        NewSlide = newSlide;
        Transition = transition;
        InitialRevealStep = initialRevealStep;
    }
}

/// <summary>
/// Step is the new step when IsReveal is true, and the step being hidden when it is false.
/// </summary>
public sealed record RevealStepEventArgs(int Step, bool IsReveal);
