/*
 * Holds no zoom state of its own: the host subscribes to the three events and applies the change,
 * and a click with no subscriber does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace App.UI.Views
{
    /// <summary>
    /// Vertical zoom control bar: Zoom In (+), Zoom Out (-), Reset (⌂).
    /// Each button raises its matching request event.
    /// </summary>
    public partial class ZoomSidebar : UserControl
    {
        /// <summary>
        /// Each event carries EventArgs.Empty, so handlers receive no step size or target and
        /// choose the amount themselves.
        /// </summary>
        public event EventHandler? ZoomInRequested;
        public event EventHandler? ZoomOutRequested;
        public event EventHandler? ResetZoomRequested;

        public ZoomSidebar()
        {
            InitializeComponent();
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            ZoomInRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            ZoomOutRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ZoomResetButton_Click(object sender, RoutedEventArgs e)
        {
            ResetZoomRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
