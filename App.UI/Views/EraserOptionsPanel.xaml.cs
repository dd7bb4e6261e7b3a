/*
 * Options panel for the eraser size. Moving the slider updates a preview circle and raises
 * DiameterChanged with the new value, and the close button raises CloseRequested. SetState pushes
 * an outside value into the slider without raising DiameterChanged back.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace App.UI.Views;

public partial class EraserOptionsPanel : System.Windows.Controls.UserControl
{
    public event EventHandler<double>? DiameterChanged;
    public event EventHandler? CloseRequested;

    public EraserOptionsPanel()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public void SetState(double diameterPx)
    {
        // Unhooked while setting the value so a programmatic update doesn't echo out as
        // DiameterChanged; the preview is then updated directly.
        SizeSlider.ValueChanged -= SizeSlider_ValueChanged;
        SizeSlider.Value = diameterPx;
        SizeSlider.ValueChanged += SizeSlider_ValueChanged;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Returns while PreviewCircle is not yet connected.
        if (PreviewCircle == null)
        {
            return;
        }

        // Only the preview is clamped: a value of 60 draws a 44 px circle while DiameterChanged
        // still reports 60.
        var d = Math.Clamp(SizeSlider.Value, 4, 44);
        PreviewCircle.Width = d;
        PreviewCircle.Height = d;
    }

    private void SizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdatePreview();
        DiameterChanged?.Invoke(this, e.NewValue);
    }
}
