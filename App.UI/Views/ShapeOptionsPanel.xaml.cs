using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Annotation;

namespace App.UI.Views;

/// <summary>
/// Shape picker beside the toolbar; each button carries its <see cref="ShapeKind"/> in Tag.
/// </summary>
public partial class ShapeOptionsPanel : UserControl
{
    public event EventHandler<ShapeKind>? ShapeSelected;
    public event EventHandler? CloseRequested;

    public ShapeOptionsPanel()
    {
        InitializeComponent();
    }

    /// <summary>Highlights the current shape only; raises nothing, so state can be pushed in.</summary>
    public void SetState(ShapeKind currentShape)
    {
        var accent = (Brush)FindResource("AccentBrush");
        foreach (var button in ShapeButtonsPanel.Children.OfType<Button>())
        {
            PenOptionsPanel.HighlightStyleButton(button, button.Tag is ShapeKind kind && kind == currentShape, accent);
        }
    }

    private void ShapeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ShapeKind kind }) return;
        SetState(kind);
        ShapeSelected?.Invoke(this, kind);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);
}
