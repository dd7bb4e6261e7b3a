/*
 * Shows a themed modal message whose buttons are built from a MessageBoxButton value, and records
 * in Result the result of the button that was clicked. The constructor fills in the text, colours
 * the title by icon and creates the buttons. AddButton sets _hasCancelButton, and Window_KeyDown
 * reads it to decide whether Escape is handled here or left to the button marked IsCancel. Result
 * stays None whenever the window closes without a button click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.UI.Dialogs;

public partial class ThemedMessageBoxWindow : Window
{
    /// <summary>
    /// Set only by AddButton while the constructor runs, so its value is fixed before any key press
    /// can arrive.
    /// </summary>
    private bool _hasCancelButton;

    public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

    public ThemedMessageBoxWindow(
        string message,
        string title,
        MessageBoxButton button,
        MessageBoxImage icon)
    {
        InitializeComponent();

        // Escape is mapped to a button only through IsCancel. When no cancel button
        // exists, Window_KeyDown still dismisses the dialog on Escape.

        var workArea = SystemParameters.WorkArea;
        // Caps the dialog at 90% of the work area height, e.g. 972 for a work area 1080 high, so
        // the window never grows taller than that.
        MaxHeight = workArea.Height * 0.9;

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        // Error and Warning each get their own brush, and every other icon, None included, uses
        // InkBrush. FindResource throws if a key cannot be found.
        TitleText.Foreground = icon switch
        {
            MessageBoxImage.Error => (Brush)FindResource("DangerBrush"),
            MessageBoxImage.Warning => (Brush)FindResource("WarnBrush"),
            _ => (Brush)FindResource("InkBrush")
        };
        BuildButtons(button);
    }

    private void BuildButtons(MessageBoxButton button)
    {
        switch (button)
        {
            case MessageBoxButton.OK:
                // The single OK button is also the cancel button, so Escape returns OK rather than
                // None.
                AddButton("OK", MessageBoxResult.OK, isDefault: true, isCancel: true);
                break;
            case MessageBoxButton.OKCancel:
                AddButton("OK", MessageBoxResult.OK, isDefault: true, isCancel: false);
                AddButton("Cancel", MessageBoxResult.Cancel, isDefault: false, isCancel: true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton("Yes", MessageBoxResult.Yes, isDefault: true, isCancel: false);
                AddButton("No", MessageBoxResult.No, isDefault: false, isCancel: false);
                AddButton("Cancel", MessageBoxResult.Cancel, isDefault: false, isCancel: true);
                break;
            // YesNo and any unrecognised value get Yes and No with no cancel button, which is the
            // case where Escape yields None.
            case MessageBoxButton.YesNo:
            default:
                AddButton("Yes", MessageBoxResult.Yes, isDefault: true, isCancel: false);
                AddButton("No", MessageBoxResult.No, isDefault: false, isCancel: false);
                break;
        }
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape || _hasCancelButton)
            return;

        // Without a cancel button, Escape closes the dialog with no result.
        Result = MessageBoxResult.None;
        Close();
    }

    private void AddButton(string content, MessageBoxResult result, bool isDefault, bool isCancel)
    {
        var button = new Button
        {
            Content = content,
            Style = (Style)FindResource(isDefault ? "AccentButtonStyle" : "BaseButtonStyle"),
            Margin = new Thickness(12, 0, 0, 0),
            MinWidth = 96,
            IsDefault = isDefault,
            IsCancel = isCancel
        };

        if (isCancel)
            _hasCancelButton = true;

        button.Click += (_, _) =>
        {
            Result = result;
            Close();
        };

        ButtonPanel.Children.Add(button);
    }
}
