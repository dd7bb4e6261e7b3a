using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.UI.Views;

/// <summary>
/// Left-edge column of in-lesson slide edits. It holds no slide state: each button raises its
/// request and the present window acts and pushes the resulting state back in.
/// </summary>
public partial class SlideActionsSidebar : UserControl
{
    public event EventHandler? AddSlideRequested;
    public event EventHandler? DeleteSlideRequested;
    public event EventHandler? InsertImageRequested;
    public event EventHandler? InsertFromAssetLibraryRequested;
    public event EventHandler? MoveContentRequested;
    public event EventHandler? ResetLayoutRequested;
    public event EventHandler? RestoreOriginalRequested;
    public event EventHandler? FillColorRequested;
    public event EventHandler? PlayPauseRequested;

    public SlideActionsSidebar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only slides added in this lesson can be deleted, and only modifiable slides take a fill
    /// colour (the view model ignores it on others).
    /// </summary>
    public void SetSlideCapabilities(bool canModify, bool canDelete)
    {
        FillColorButton.IsEnabled = canModify;
        DeleteSlideButton.IsEnabled = canDelete;
    }

    public void SetPlayPauseIcon(bool isPlaying) => PlayPauseButton.Content = isPlaying ? "⏸" : "▶";

    public void SetMoveContentActive(bool isActive)
    {
        PenOptionsPanel.HighlightStyleButton(MoveContentButton, isActive, (Brush)FindResource("AccentBrush"));
    }

    private void AddSlideButton_Click(object sender, RoutedEventArgs e) => AddSlideRequested?.Invoke(this, EventArgs.Empty);
    private void DeleteSlideButton_Click(object sender, RoutedEventArgs e) => DeleteSlideRequested?.Invoke(this, EventArgs.Empty);
    private void InsertImageButton_Click(object sender, RoutedEventArgs e) => InsertImageRequested?.Invoke(this, EventArgs.Empty);
    private void InsertFromAssetLibraryButton_Click(object sender, RoutedEventArgs e) => InsertFromAssetLibraryRequested?.Invoke(this, EventArgs.Empty);
    private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => PlayPauseRequested?.Invoke(this, EventArgs.Empty);
    private void FillColorButton_Click(object sender, RoutedEventArgs e) => FillColorRequested?.Invoke(this, EventArgs.Empty);
    private void MoveContentButton_Click(object sender, RoutedEventArgs e) => MoveContentRequested?.Invoke(this, EventArgs.Empty);
    private void ResetLayoutButton_Click(object sender, RoutedEventArgs e) => ResetLayoutRequested?.Invoke(this, EventArgs.Empty);
    private void RestoreOriginalButton_Click(object sender, RoutedEventArgs e) => RestoreOriginalRequested?.Invoke(this, EventArgs.Empty);
}
