using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace App.UI.Views;

/// <summary>
/// Floating countdown-timer overlay on a canvas: preset picker (preset buttons +
/// custom seconds input) swapping to a draggable countdown view.
/// At or under 5 real seconds remaining the countdown turns red and pulses (each
/// distinct displayed second, measured from wall-clock — so the trigger is
/// throttling-immune, unlike a raw decrement-per-tick). Reaching zero shows
/// "Time's up!" in its own red font for 2.5s, plays the system Exclamation sound
/// once, then fades out over 1s. Stop is instant. Position is local to the
/// overlay and resets to top-right on each new start.
/// </summary>
public partial class TimerWidget : System.Windows.Controls.UserControl
{
    private const int MinSeconds = 5;
    private const int MaxSeconds = 3600;
    private const int PulseFromSeconds = 5;

    private static readonly Brush NormalBrush = Brushes.White;
    private static readonly Brush PulseBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x57, 0x57));

    private readonly DispatcherTimer _tickTimer = new DispatcherTimer(DispatcherPriority.Normal)
    {
        Interval = TimeSpan.FromMilliseconds(200),
    };

    private Canvas? _overlay;
    private DateTime _endUtc;
    private int _lastShownSecond = -1;
    private bool _isFinished;

    private bool _isDragging;
    private System.Windows.Point _dragStartPointerPos;
    private double _dragStartLeft;
    private double _dragStartTop;

    public TimerWidget()
    {
        InitializeComponent();
        _tickTimer.Tick += (_, _) => OnTick();
    }

    public void Configure(Canvas overlay)
    {
        _overlay = overlay;
    }

    public bool IsPickerOpen => PickerView.Visibility == Visibility.Visible;
    public bool IsRunning => CountdownView.Visibility == Visibility.Visible;

    /// <summary>Opens the picker view. No-op if already running.</summary>
    public void OpenPicker()
    {
        if (IsRunning)
            return;
        PickerView.Visibility = Visibility.Visible;
    }

    public void ClosePicker()
    {
        PickerView.Visibility = Visibility.Collapsed;
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their length in seconds in Tag; a non-numeric Tag would throw here.
        var seconds = int.Parse((string)((Button)sender).Tag);
        Start(seconds);
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(CustomSeconds.Text.Trim(), out var seconds))
            Start(seconds);
        else
            CustomSeconds.Text = "60";
    }

    private void Start(int seconds)
    {
        // Clamping keeps any custom entry within 5 seconds to one hour.
        seconds = Math.Clamp(seconds, MinSeconds, MaxSeconds);
        _endUtc = DateTime.UtcNow.AddSeconds(seconds);
        _lastShownSecond = -1;
        _isFinished = false;

        ClosePicker();
        CountdownText.Foreground = NormalBrush;
        // Finish() shrinks the font for "Time's up!". Restore the original size
        // here so a run-down-then-restart doesn't keep the smaller font.
        CountdownText.FontSize = 84;
        CountdownView.Opacity = 1;
        CountdownView.Visibility = Visibility.Visible;
        ShowRemaining(seconds);

        if (_overlay != null)
        {
            // Place at the overlay's top-right with a 24px margin.
            CountdownView.UpdateLayout();
            // The whole control must be laid out first so ActualWidth reflects the new countdown
            // view before computing the top-right position.
            UpdateLayout();
            Canvas.SetLeft(this, Math.Max(0, _overlay.ActualWidth - ActualWidth - 24));
            Canvas.SetTop(this, 24);
        }

        _tickTimer.Start();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        StopAll();
    }

    public void StopAll()
    {
        _tickTimer.Stop();
        // Clear any in-flight expiry fade so its Completed handler can't
        // collapse the view behind a fresh Start.
        CountdownView.BeginAnimation(UIElement.OpacityProperty, null);
        CountdownView.Visibility = Visibility.Collapsed;
        PickerView.Visibility = Visibility.Collapsed;
    }

    private void OnTick()
    {
        if (_isFinished)
            return;
        // Ceiling shows 1 until the last fraction of a second has passed, so zero is only seen as
        // expiry.
        var remaining = (int)Math.Ceiling((_endUtc - DateTime.UtcNow).TotalSeconds);
        if (remaining <= 0)
        {
            Finish();
            return;
        }
        // Ticks run every 200 ms, so each second is shown and pulsed only once.
        if (remaining == _lastShownSecond)
            return;
        _lastShownSecond = remaining;
        ShowRemaining(remaining);
        if (remaining <= PulseFromSeconds)
        {
            CountdownText.Foreground = PulseBrush;
            var pulse = new DoubleAnimation(1.0, 1.08, TimeSpan.FromMilliseconds(120))
            {
                AutoReverse = true,
            };
            PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }
    }

    private void ShowRemaining(int seconds)
    {
        // 125 seconds displays as 2:05.
        CountdownText.Text = $"{seconds / 60}:{seconds % 60:00}";
    }

    private void Finish()
    {
        _isFinished = true;
        _tickTimer.Stop();
        // Show "Time's up!" in a smaller red font.
        CountdownText.Text = "Time's up!";
        CountdownText.FontSize = 44;
        CountdownText.Foreground = PulseBrush;

        if (_overlay != null)
        {
            // After the font swap, ActualWidth changes. Re-clamp the box to the
            // new size so it stays on-screen.
            UpdateLayout();
            // The left edge is kept between zero and the overlay width less the new box width.
            Canvas.SetLeft(this, Math.Clamp(Canvas.GetLeft(this), 0, Math.Max(0, _overlay.ActualWidth - ActualWidth)));
        }

        // Exclamation alert once at expiry, held for 2.5s then faded out over 1s.
        SystemSounds.Exclamation.Play();
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1))
        {
            BeginTime = TimeSpan.FromSeconds(2.5),
        };
        // Finishing ends in StopAll, which collapses both views.
        fade.Completed += (_, _) => StopAll();
        CountdownView.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private void Countdown_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Let Stop click through without starting a drag.
        if (IsInsideStopButton(e.OriginalSource as DependencyObject) || _overlay == null)
            return;
        _isDragging = true;
        // Positions are taken relative to the overlay, not this control, because this control
        // moves during the drag.
        _dragStartPointerPos = e.GetPosition(_overlay);
        _dragStartLeft = Canvas.GetLeft(this);
        _dragStartTop = Canvas.GetTop(this);
        CountdownView.CaptureMouse();
        e.Handled = true;
    }

    private void Countdown_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || _overlay == null)
            return;
        var pos = e.GetPosition(_overlay);
        var newLeft = _dragStartLeft + (pos.X - _dragStartPointerPos.X);
        var newTop = _dragStartTop + (pos.Y - _dragStartPointerPos.Y);
        var maxLeft = Math.Max(0, _overlay.ActualWidth - ActualWidth);
        var maxTop = Math.Max(0, _overlay.ActualHeight - ActualHeight);
        Canvas.SetLeft(this, Math.Clamp(newLeft, 0, maxLeft));
        Canvas.SetTop(this, Math.Clamp(newTop, 0, maxTop));
    }

    private void Countdown_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
            return;
        _isDragging = false;
        CountdownView.ReleaseMouseCapture();
    }

    private void Countdown_LostCapture(object sender, MouseEventArgs e)
    {
        // Losing capture any other way, such as a window switch, also ends the drag so moves stop
        // repositioning the box.
        _isDragging = false;
    }

    private bool IsInsideStopButton(DependencyObject? node)
    {
        for (; node != null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, StopButton))
                return true;
        return false;
    }
}
