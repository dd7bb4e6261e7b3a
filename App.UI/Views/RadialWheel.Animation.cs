using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace App.UI.Views;

/// <summary>
/// Wheel open motion, run by Open and whenever the wheel switches between rings.
/// </summary>
public partial class RadialWheel
{
    /// <summary>
    /// Open motion: scale 0.55→1 with a BackEase overshoot (amplitude 0.4) and rotate
    /// −14°→0° with a cubic ease-out over ≈210 ms; opacity fades in over 160 ms.
    /// </summary>
    private void AnimateOpen()
    {
        // An amplitude of 0.4 gives a small overshoot past 1.0 before it settles. The same ease
        // object is shared by X and Y so both axes move together.
        var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 };
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.55, 1.0, OpenDuration) { EasingFunction = ease });
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.55, 1.0, OpenDuration) { EasingFunction = ease });
        _rotate.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(-14, 0, OpenDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // Opacity reaches 1 in 160 ms, sooner than the 210 ms motion, and this animation replaces
        // any running close fade.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
    }
}
