using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Annotation;

namespace App.UI.Views;

/// <summary>
/// Two-step capture of the raw HID widths the pen reports, first with its normal tip and then
/// with its flip tip, giving the width threshold that tells them apart.
/// </summary>
public partial class PenAutoDetectCalibrationOverlay : UserControl
{
    private IReadOnlyList<uint>? _normalTipWidths; // null while the normal tip is being recorded

    public event EventHandler<uint>? CalibrationSaved;
    public event EventHandler? Closed;

    public PenAutoDetectCalibrationOverlay()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The host is the overlay canvas, which does not stretch its children: cover it, so
            // the writing never reaches the slide underneath.
            if (Parent is FrameworkElement host)
            {
                SetBinding(WidthProperty, new Binding(nameof(ActualWidth)) { Source = host });
                SetBinding(HeightProperty, new Binding(nameof(ActualHeight)) { Source = host });
            }
            StartNormalTipStep(null);
        };
        // Removal by any route ends a capture still running.
        Unloaded += (_, _) => RawHidTipState.StopCalibrationRecording();
    }

    private void StartNormalTipStep(string? message)
    {
        _normalTipWidths = null;
        StepText.Text = "Step 1 of 2: write a few strokes in the box with the pen's normal tip, then press Next.";
        NextButton.Content = "Next";
        Restart(message);
    }

    private void Restart(string? message)
    {
        WritingPad.Strokes.Clear();
        MessageText.Text = message;
        MessageText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        RawHidTipState.StartCalibrationRecording();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        var widths = RawHidTipState.StopCalibrationRecording();
        if (widths.Count == 0)
        {
            Restart("No pen width was reported. Write in the box with the pen and try again.");
            return;
        }

        if (_normalTipWidths == null)
        {
            _normalTipWidths = widths;
            StepText.Text = "Step 2 of 2: flip the pen and write a few strokes with the flip tip, then press Save.";
            NextButton.Content = "Save";
            Restart(null);
            return;
        }

        var normalMax = _normalTipWidths.Max();
        var flipMin = widths.Min();
        if (normalMax >= flipMin)
        {
            StartNormalTipStep($"The two tips could not be told apart (normal tip up to {normalMax}, flip tip from {flipMin}). Please try again.");
            return;
        }

        // Halfway between the two groups, rounded up: a width equal to the threshold counts as
        // the flip tip, so the normal tip's widest report must stay below it.
        CalibrationSaved?.Invoke(this, normalMax + (flipMin - normalMax + 1) / 2);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Closed?.Invoke(this, EventArgs.Empty);
}
