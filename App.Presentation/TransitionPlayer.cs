/*
 * Runs a WPF transition between an outgoing and an incoming element and calls onComplete once when
 * every animation it started has finished. Each Fade, Slide and Zoom helper adds to a shared
 * expected count and hooks each animation's Completed event to a counter that fires onComplete
 * when the count is reached. ResetTransform runs first so that leftover animations do not affect
 * the new ones. Slide and Zoom act only on elements whose RenderTransform is a TransformGroup
 * holding the right transform.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using App.Annotation;
using App.Core.Models;

namespace App.Presentation;

public static class TransitionPlayer
{
    public static void Play(
        FrameworkElement outgoing,
        FrameworkElement incoming,
        TransitionType type,
        int durationMs,
        double slideWidth,
        Action onComplete)
    {
        // A zero or negative durationMs is raised to 1 ms, so animations still run and raise
        // Completed.
        var duration = new Duration(TimeSpan.FromMilliseconds(Math.Max(durationMs, 1)));

        // Clears any animation still held from an interrupted earlier transition, so the new
        // animations start from base values.
        ResetTransform(outgoing);
        ResetTransform(incoming);

        // These locals are captured by the helpers below. expected counts registered Completed
        // handlers, finished counts how many have fired, and completedAlready keeps onComplete to
        // a single call.
        var expected = 0;
        var finished = 0;
        var completedAlready = false;

        void AnimationCompleted()
        {
            finished++;
            // For Zoom, expected is 6 (two fades plus four scale animations), so onComplete runs
            // on the sixth Completed.
            if (finished < expected || completedAlready)
                return;
            completedAlready = true;
            DiagnosticLogBuffer.Append(
                "transition_diagnostic.log",
                $"TransitionPlayer.Play COMPLETED type={type}");
            onComplete();
        }

        void Fade(FrameworkElement target, double from, double to)
        {
            expected++;
            var animation = new DoubleAnimation(from, to, duration);
            animation.Completed += (_, _) => AnimationCompleted();
            target.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        void Slide(FrameworkElement target, double from, double to)
        {
            // With no TranslateTransform the slide is skipped and nothing is counted, so the
            // element jumps and expected may stay 0.
            if (GetTransforms(target).Translate is not { } translate)
                return;

            expected++;
            var animation = new DoubleAnimation(from, to, duration);
            animation.Completed += (_, _) => AnimationCompleted();
            translate.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        void Zoom(FrameworkElement target, double from, double to)
        {
            if (GetTransforms(target).Scale is not { } scale)
                return;

            // Adds two because ScaleX and ScaleY each raise their own Completed.
            expected += 2;
            var scaleX = new DoubleAnimation(from, to, duration);
            scaleX.Completed += (_, _) => AnimationCompleted();
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);

            var scaleY = new DoubleAnimation(from, to, duration);
            scaleY.Completed += (_, _) => AnimationCompleted();
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        }

        switch (type)
        {
            case TransitionType.SlideLeft:
                Slide(outgoing, 0, -slideWidth);
                Slide(incoming, slideWidth, 0);
                break;
            case TransitionType.SlideRight:
                Slide(outgoing, 0, slideWidth);
                Slide(incoming, -slideWidth, 0);
                break;
            case TransitionType.Zoom:
                Fade(outgoing, 1, 0);
                Zoom(outgoing, 1, 1.4);
                Fade(incoming, 0, 1);
                Zoom(incoming, 0.6, 1);
                break;
            // None animates nothing, so onComplete runs at once below and the slide changes
            // instantly.
            case TransitionType.None:
                break;
            case TransitionType.Fade:
            default:
                Fade(outgoing, 1, 0);
                Fade(incoming, 0, 1);
                break;
        }

        DiagnosticLogBuffer.Append(
            "transition_diagnostic.log",
            $"TransitionPlayer.Play type={type} durationMs={durationMs} slideWidth={slideWidth:F0} expected={expected}");

        // expected is 0 for None, or for a slide when neither element has a TranslateTransform. In
        // that case onComplete runs synchronously before Play returns.
        if (expected == 0)
        {
            DiagnosticLogBuffer.Append(
                "transition_diagnostic.log",
                $"TransitionPlayer.Play NO-OP type={type} (no transforms found)");
            onComplete();
        }
        else
        {
            DiagnosticLogBuffer.Append(
                "transition_diagnostic.log",
                $"TransitionPlayer.Play BEGUN type={type}");
        }
    }

    private static void ResetTransform(FrameworkElement element)
    {
        // Passing null removes the running animation; without this, the animated value would
        // override the local values set after it.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 1;
        if (element.RenderTransform is not TransformGroup group)
            return;

        foreach (Transform t in group.Children)
        {
            if (t is ScaleTransform scale)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                scale.ScaleX = 1;
                scale.ScaleY = 1;
            }
            else if (t is TranslateTransform translate)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.BeginAnimation(TranslateTransform.YProperty, null);
                translate.X = 0;
                translate.Y = 0;
            }
        }
    }

    private static (ScaleTransform? Scale, TranslateTransform? Translate) GetTransforms(FrameworkElement element)
    {
        if (element.RenderTransform is not TransformGroup group)
            return (null, null);

        // Only the first transform of each kind is used. An element whose RenderTransform is not a
        // group yields (null, null).
        return (group.Children.OfType<ScaleTransform>().FirstOrDefault(),
                group.Children.OfType<TranslateTransform>().FirstOrDefault());
    }
}
