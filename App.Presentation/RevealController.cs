/*
 * Shows, hides and animates a slide's elements according to click order, and starts or stops their
 * video and GIF playback to match. ApplyState snaps every element straight to its end state for a
 * given click count, while RevealStep and HideStep animate only the elements whose ClickOrder
 * equals the step being crossed. Visuals come from the caller's resolveVisual callback, and
 * elements that resolve to null are skipped. A MediaElement's Tag holds whether its video is meant
 * to play, and an Image's Tag may hold its GifPlaybackState. NextClickOrder and PreviousClickOrder
 * let the caller move between distinct click orders, skipping gaps.
 */
using System;
using System.Linq;
using App.Core.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace App.Presentation;

public static partial class RevealController
{
    /// <summary>
    /// Distance a hidden fly element sits from its resting place. FlyLeft uses a negative X (to the
    /// left) and FlyUp uses a positive Y (below).
    /// </summary>
    private const double FlyOffset = 220;
    private const double ZoomStartScale = 0.5;

    /// <summary>
    /// For example, revealStep 2 shows elements with ClickOrder 0, 1 and 2 and hides ClickOrder 3.
    /// Playback is only touched when triggerMediaPlayback is true, so other calls leave media
    /// running or stopped as it was.
    /// </summary>
    public static void ApplyState(Slide slide, int revealStep, Func<SlideElement, FrameworkElement?> resolveVisual, bool triggerMediaPlayback = false)
    {
        foreach (SlideElement element in slide.Elements)
        {
            FrameworkElement? visual = resolveVisual(element);
            if (visual is null)
            {
                continue;
            }

            // Click count is count-up: revealStep = how many clicks have happened,
            // so an element is shown once its click order has been reached.
            bool revealed = element.ClickOrder <= revealStep;
            SetInstantState(visual, element.Animation, revealed);

            if (triggerMediaPlayback)
            {
                SetMediaPlayback(visual, revealed);
            }
        }
    }

    /// <summary>Stops and rewinds every video and animated GIF on the slide.</summary>
    public static void StopAllMedia(Slide slide, Func<SlideElement, FrameworkElement?> resolveVisual)
    {
        foreach (SlideElement element in slide.Elements)
        {
            if (resolveVisual(element) is { } visual)
            {
                SetMediaPlayback(visual, playing: false);
            }
        }
    }

    /// <summary>
    /// Stops a playing video (back to its first frame), resets an animated GIF to its
    /// first frame, and clears the playing flag. No-op for other element types.
    /// </summary>
    public static void StopMedia(FrameworkElement visual)
    {
        SetMediaPlayback(visual, playing: false);
    }

    public static void PlayMedia(FrameworkElement visual)
    {
        SetMediaPlayback(visual, playing: true);
    }

    /// <summary>
    /// Pauses a video in place without rewinding it, unlike StopMedia, and leaves any GIF alone.
    /// Tag becomes false, so IsVideoPlaying reports false afterwards.
    /// </summary>
    public static void PauseMedia(FrameworkElement visual)
    {
        if (FindDescendant<MediaElement>(visual) is { } media)
        {
            media.Tag = false;
            media.Pause();
        }
    }

    /// <summary>
    /// Reads the intended-playing flag stored in Tag, not the player's real state. It returns false
    /// when there is no MediaElement or when Tag was never set.
    /// </summary>
    public static bool IsVideoPlaying(FrameworkElement visual)
    {
        return FindDescendant<MediaElement>(visual)?.Tag is true;
    }

    public static void RevealStep(Slide slide, int step, Func<SlideElement, FrameworkElement?> resolveVisual)
    {
        // Forward click arrives at the click count equal to an element's click order.
        foreach (SlideElement element in slide.Elements.Where(e => e.ClickOrder == step))
        {
            FrameworkElement? visual = resolveVisual(element);
            if (visual is null)
            {
                continue;
            }

            // The entrance animation and media start happen together, so a video or GIF begins
            // playing as its element fades or flies in.
            AnimateState(visual, element.Animation, element.AnimationDurationMs, revealed: true);
            SetMediaPlayback(visual, playing: true);
        }
    }

    public static void HideStep(Slide slide, int step, Func<SlideElement, FrameworkElement?> resolveVisual)
    {
        // Backward step from click count `step` re-animates the element with click order `step`.
        foreach (SlideElement element in slide.Elements.Where(e => e.ClickOrder == step))
        {
            FrameworkElement? visual = resolveVisual(element);
            if (visual is null)
            {
                continue;
            }

            AnimateState(visual, element.Animation, element.AnimationDurationMs, revealed: false);
            SetMediaPlayback(visual, playing: false);
        }
    }

    /// <summary>
    /// The MediaElement and Image lookups are independent, so a visual containing both has both
    /// handled. The early return below only skips the deferred GIF start.
    /// </summary>
    private static void SetMediaPlayback(FrameworkElement visual, bool playing)
    {
        if (FindDescendant<MediaElement>(visual) is { } mediaElement)
        {
            // Tag records whether the video is meant to be playing.
            mediaElement.Tag = playing;

            // Rewind to the first frame whenever playback stops.
            if (playing)
            {
                mediaElement.Play();
            }
            else
            {
                mediaElement.Pause();
                mediaElement.Position = TimeSpan.FromMilliseconds(1);
            }
        }

        if (FindDescendant<Image>(visual) is { } gifImage)
        {
            if (gifImage.Tag is GifPlaybackState playback)
            {
                if (playing)
                {
                    playback.Play();
                }
                else
                {
                    playback.PauseAndRewind();
                }

                return;
            }

            // No playback state attached yet: start playing once the image has loaded.
            if (playing)
            {
                // The handler removes itself on first Loaded and plays only if a GifPlaybackState
                // has been attached to Tag by then.
                gifImage.Loaded += LateStart;
            }
        }

        void LateStart(object sender, RoutedEventArgs e)
        {
            gifImage.Loaded -= LateStart;
            (gifImage.Tag as GifPlaybackState)?.Play();
        }
    }

    /// <summary>
    /// Returns 0 for an empty slide, otherwise the largest ClickOrder, which is the click count at
    /// which every element is shown.
    /// </summary>
    public static int MaxRevealStep(Slide slide)
    {
        return slide.Elements.Count == 0 ? 0 : slide.Elements.Max(element => element.ClickOrder);
    }

    /// <summary>
    /// Returns the smallest ClickOrder strictly above afterStep, or null if there is none. For
    /// example, orders {0, 2, 2, 5} with afterStep 2 give 5.
    /// </summary>
    public static int? NextClickOrder(Slide slide, int afterStep)
    {
        List<int> greater = slide.Elements
            .Where(element => element.ClickOrder > afterStep)
            .Select(element => element.ClickOrder)
            .ToList();

        return greater.Count == 0 ? null : greater.Min();
    }

    /// <summary>
    /// Returns the largest ClickOrder strictly below beforeStep, or null if there is none. For
    /// example, orders {0, 2, 5} give 2 for beforeStep 5 and null for beforeStep 0.
    /// </summary>
    public static int? PreviousClickOrder(Slide slide, int beforeStep)
    {
        List<int> lower = slide.Elements
            .Where(element => element.ClickOrder < beforeStep)
            .Select(element => element.ClickOrder)
            .ToList();

        return lower.Count == 0 ? null : lower.Max();
    }

    /// <summary>
    /// Clears any running animations and directly sets an element to its static state —
    /// used by <see cref="ApplyState"/>, which runs once per rendered click.
    /// </summary>
    private static void SetInstantState(FrameworkElement visual, AnimationType animation, bool revealed)
    {
        // Passing null removes the animation clock. Otherwise a finished animation's held value
        // would keep overriding the local values set below.
        visual.BeginAnimation(UIElement.OpacityProperty, null);

        var (scale, translate) = GetExtraTransforms(visual);
        scale?.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        translate?.BeginAnimation(TranslateTransform.XProperty, null);
        translate?.BeginAnimation(TranslateTransform.YProperty, null);

        if (revealed)
        {
            visual.Opacity = 1;
            if (scale is not null)
            {
                scale.ScaleX = 1;
                scale.ScaleY = 1;
            }

            if (translate is not null)
            {
                translate.X = 0;
                translate.Y = 0;
            }

            return;
        }

        // Hidden elements get the same starting offset or scale that AnimateState begins a reveal
        // from, so the next RevealStep starts from a matching position.
        visual.Opacity = 0;
        switch (animation)
        {
            case AnimationType.FlyLeft:
                if (translate is not null) translate.X = -FlyOffset;
                break;
            case AnimationType.FlyUp:
                if (translate is not null) translate.Y = FlyOffset;
                break;
            case AnimationType.Zoom:
                if (scale is not null)
                {
                    scale.ScaleX = ZoomStartScale;
                    scale.ScaleY = ZoomStartScale;
                }
                break;
            // Other animations only change opacity, already covered above.
        }
    }

    private static void AnimateState(FrameworkElement visual, AnimationType animation, int durationMs, bool revealed)
    {
        // With no animation, opacity changes at once and the transforms are left as they are.
        if (animation == AnimationType.None)
        {
            visual.BeginAnimation(UIElement.OpacityProperty, null);
            visual.Opacity = revealed ? 1 : 0;
            return;
        }

        // The duration is clamped to at least 1 ms, so a durationMs of zero or less gives an
        // almost instant transition instead of a zero-length one.
        Duration duration = new(TimeSpan.FromMilliseconds(Math.Max(durationMs, 1)));
        var (scale, translate) = GetExtraTransforms(visual);

        // From and To are set explicitly (0 to 1 when revealing, 1 to 0 when hiding), so the
        // animation starts from its end value whatever the current opacity is.
        visual.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(revealed ? 0 : 1, revealed ? 1 : 0, duration));

        switch (animation)
        {
            case AnimationType.FlyLeft:
                // A reveal slides X from -220 to 0 with ease-out, and a hide runs the reverse.
                // Nothing moves if the visual has no TranslateTransform in a TransformGroup.
                translate?.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
                    revealed ? -FlyOffset : 0, revealed ? 0 : -FlyOffset, duration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
                break;
            case AnimationType.FlyUp:
                translate?.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                    revealed ? FlyOffset : 0, revealed ? 0 : FlyOffset, duration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
                break;
            case AnimationType.Zoom:
                // Zoom scales both axes linearly from 0.5 to 1 on reveal, and back down on hide,
                // with no easing.
                scale?.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(
                    revealed ? ZoomStartScale : 1, revealed ? 1 : ZoomStartScale, duration));
                scale?.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(
                    revealed ? ZoomStartScale : 1, revealed ? 1 : ZoomStartScale, duration));
                break;
        }
    }

    private static (ScaleTransform? scale, TranslateTransform? translate) GetExtraTransforms(FrameworkElement visual)
    {
        // Only transforms inside a TransformGroup are found, and only the first one of each type.
        // A bare transform or none yields (null, null), leaving opacity as the only animated
        // property.
        if (visual.RenderTransform is not TransformGroup group)
        {
            return (null, null);
        }

        ScaleTransform? scale = group.Children.OfType<ScaleTransform>().FirstOrDefault();
        TranslateTransform? translate = group.Children.OfType<TranslateTransform>().FirstOrDefault();

        return (scale, translate);
    }
}
