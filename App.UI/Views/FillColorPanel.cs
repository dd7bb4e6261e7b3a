using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Annotation;

namespace App.UI.Views;

/// <summary>
/// Background colour swatches for a slide added in this lesson; raises the picked colour as
/// "#RRGGBB" and leaves applying it to the host.
/// </summary>
public class FillColorPanel : UserControl
{
    /// <summary>
    /// Stored in uppercase. SetState compares ignoring case, so "#ffffff" still rings the white
    /// swatch.
    /// </summary>
    private static readonly string[] Presets =
        { "#FFFFFF", "#000000", "#F2F2F2", "#FFF8E1", "#E3F2FD", "#E8F5E9", "#FCE4EC", "#1E3A5F" };

    private readonly List<Border> _swatches = new();

    public event EventHandler<string>? ColorSelected;

    public FillColorPanel()
    {
        // Each swatch takes 44 + 2 × 4 margin = 52 px. Four fit per row, so the eight presets form
        // two rows.
        var panel = new WrapPanel { MaxWidth = 4 * 52 };
        foreach (var hex in Presets)
        {
            var swatch = new Border
            {
                Width = 44,
                Height = 44,
                Margin = new Thickness(4),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(hex)),
                BorderThickness = new Thickness(3),
                BorderBrush = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = hex,
            };
            swatch.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Ringed before the event fires, so the pick shows even if the host never calls
                // SetState.
                SetState(hex);
                ColorSelected?.Invoke(this, hex);
                // Marked handled so the press goes no further as a routed event.
                e.Handled = true;
            };
            panel.Children.Add(swatch);
            _swatches.Add(swatch);
        }

        var body = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = panel,
        };
        // Resource references follow theme changes instead of fixing the current brushes.
        body.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        body.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Content = body;
    }

    /// <summary>Rings the swatch of the slide's current colour, if it is one of the presets.</summary>
    public void SetState(string? currentHex)
    {
        foreach (var swatch in _swatches)
        {
            // A null or non-preset colour leaves every swatch unringed.
            if (string.Equals((string)swatch.Tag, currentHex, StringComparison.OrdinalIgnoreCase))
                swatch.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            else
                swatch.BorderBrush = Brushes.Transparent;
        }
    }
}
