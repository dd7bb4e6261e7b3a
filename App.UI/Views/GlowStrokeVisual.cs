using System;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace App.UI.Views;

/// <summary>
/// A glow-mode highlighter stroke is a passing pointer, not ink: it is drawn glowing in the
/// canvas's glow layer, fades away and then raises <see cref="Expired"/>, on which the owner
/// removes it. It is never saved and has no undo.
/// </summary>
public sealed class GlowStrokeVisual : FrameworkElement
{
    private static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(2);
    private static readonly Duration FadeDuration = new(TimeSpan.FromSeconds(1));

    private readonly Stroke _stroke;
    private bool _expired;

    public event EventHandler? Expired;

    public GlowStrokeVisual(Stroke stroke)
    {
        _stroke = stroke;
        IsHitTestVisible = false;
        // A zero-offset shadow in the ink's own colour reads as a glow around the stroke.
        var color = stroke.DrawingAttributes.Color;
        Effect = new DropShadowEffect
        {
            Color = Color.FromRgb(color.R, color.G, color.B),
            ShadowDepth = 0,
            BlurRadius = 24,
        };

        var fade = new DoubleAnimation(1.0, 0.0, FadeDuration) { BeginTime = HoldTime };
        fade.Completed += (_, _) => Expire();
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Ends the glow at once (slide change, unload, layout reset); the owner still hears
    /// <see cref="Expired"/>, since that is where it lets go of the visual.
    /// </summary>
    public void Dismiss()
    {
        BeginAnimation(OpacityProperty, null);
        Expire();
    }

    private void Expire()
    {
        if (_expired) return;
        _expired = true;
        Expired?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnRender(DrawingContext drawingContext) => _stroke.Draw(drawingContext);
}
