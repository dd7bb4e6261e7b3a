/*
 * Code-behind for the asset library panel. A click on the backdrop hides the library through the
 * shell command found on the DataContext. Inline text boxes focus and select their text when
 * shown, and Enter runs the commit command stored in their Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.UI.ViewModels;

namespace App.UI.Views;

public partial class AssetLibraryPanel : System.Windows.Controls.UserControl
{
    public AssetLibraryPanel()
    {
        InitializeComponent();
    }

    private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // If the DataContext doesn't expose the command, the click does nothing.
        if (DataContext is IHostsAssetLibrary shell)
        {
            shell.HideAssetLibraryCommand.Execute(null);
        }
    }

    private void InlineTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox textBox && e.NewValue is true)
        {
            // Defer so the layout pass that made the box visible has finished
            // before we focus it - otherwise Focus() can silently no-op.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void InlineTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter on a TextBox whose Tag holds an ICommand is handled; other keys pass through
        // untouched.
        if (e.Key != Key.Enter || sender is not TextBox textBox || textBox.Tag is not ICommand commit)
        {
            return;
        }

        if (commit.CanExecute(null))
        {
            commit.Execute(null);
        }

        // Marked handled even when CanExecute is false, so Enter doesn't reach later handlers.
        e.Handled = true;
    }
}
