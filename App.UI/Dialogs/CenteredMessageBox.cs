using System;
using System.Windows;

namespace App.UI.Dialogs;

internal static class CenteredMessageBox
{
    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon)
    {
        // Replacement for WPF's MessageBox.Show, which is unstyled native Win32 chrome.
        var dialog = new ThemedMessageBoxWindow(messageBoxText, caption, button, icon);

        TryAssignOwner(dialog, owner);

        // With no owner the dialog could hide behind other windows, so it stays on top and gets a
        // taskbar entry.
        if (dialog.Owner == null)
        {
            dialog.Topmost = true;
            dialog.ShowInTaskbar = true;
        }

        dialog.WindowStartupLocation = dialog.Owner != null
            ? WindowStartupLocation.CenterOwner
            : WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();

        // Stays None when the dialog closes without a button.
        return dialog.Result;
    }

    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton button) =>
        Show(owner, messageBoxText, caption, button, MessageBoxImage.None);

    /// <summary>
    /// A null owner or a failed assignment leaves the dialog ownerless.
    /// </summary>
    private static void TryAssignOwner(Window window, Window? owner)
    {
        if (owner == null)
            return;

        try
        {
            window.Owner = owner;
        }
        catch (InvalidOperationException)
        {
            // During app startup/shutdown, the owner or the target window can
            // cross an HWND lifecycle boundary; fall back to an ownerless modal.
        }
    }
}
