/*
 * A WPF options panel for a pen tool that keeps two color/size pairs, one for the regular tip and
 * one for the flip tip, and edits whichever pair is active. The host calls Configure to build the
 * color swatches and SetState to load current values. After that, clicks on swatches, the custom
 * swatch, the slider and the style, tip and glow buttons update private fields, refresh the
 * visuals and raise an event carrying the new value. The swatches, slider, preview dot and labels
 * all read _isInvertedActive to decide which pair they show or change. Code that sets the slider
 * detaches its ValueChanged handler first, so loading a value raises no thickness event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using App.Annotation;
using App.Core.Models;

namespace App.UI.Views;

public partial class PenOptionsPanel : UserControl
{
    /// <summary>
    /// Diameter of each round swatch; half of it becomes the corner radius, so the border draws as
    /// a circle.
    /// </summary>
    private const double SwatchSize = 48;

    /// <summary>
    /// Holds only the preset swatches, each tagged with its hex string; the custom-color swatch is
    /// never added, so it never gets the selection ring.
    /// </summary>
    private readonly List<Border> _swatches = new();
    private string _selectedColor = "#000000";
    /// <summary>
    /// Flip-tip color; SetState falls back to the regular color when no flip-tip color is given.
    /// </summary>
    private string _selectedInvertedColor = "#000000";
    /// <summary>
    /// Regular-tip thickness, written by the slider only while the regular tip is active.
    /// </summary>
    private double _thicknessPx;
    // A distinctly thick tip so the flip-tip stroke starts visibly larger than the regular tip.
    private double _invertedThicknessPx = 6;
    private ToolType _style;
    private bool _glowOn;
    // Drives which color/size pair the swatches and slider affect.
    private bool _isInvertedActive;

    public PenOptionsPanel()
    {
        InitializeComponent();

        // SetState values outside 2..40 are coerced by the slider, but the thickness fields keep
        // the value that was passed in.
        ThicknessSlider.Minimum = 2;
        ThicknessSlider.Maximum = 40;
    }

    /// <summary>
    /// Every event carries the value just chosen by the user; SetState raises none of them.
    /// </summary>
    public event EventHandler<string>? ColorSelected;
    public event EventHandler<double>? ThicknessChanged;
    public event EventHandler<string>? InvertedColorSelected;
    public event EventHandler<double>? InvertedThicknessChanged;
    public event EventHandler<bool>? InvertedActiveToggled;
    public event EventHandler? CalibrateAutoDetectRequested;
    public event EventHandler<bool>? GlowToggled;
    public event EventHandler<ToolType>? StyleChanged;
    public event EventHandler? CloseRequested;

    // Hides the style pickers, the normal/flip-tip pickers and calibrate.
    public void SetStyleSelectorVisible(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        StyleSelectorRow.Visibility = visibility;
        TipSelectorRow.Visibility = visibility;
        CalibrateAutoDetectButton.Visibility = visibility;
    }

    private void CalibrateAutoDetectButton_Click(object sender, RoutedEventArgs e) =>
        CalibrateAutoDetectRequested?.Invoke(this, EventArgs.Empty);

    private void CloseButton_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    public void SetGlowToggleVisible(bool visible)
    {
        GlowToggleButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Configure(IReadOnlyList<string> colorPresets)
    {
        // Clearing both the panel and the list first lets Configure be called again without
        // duplicating swatches. Each preset's handler captures its own hex and marks the press
        // handled.
        SwatchPanel.Children.Clear();
        _swatches.Clear();

        foreach (var hex in colorPresets)
        {
            var swatch = BuildSwatch(new SolidColorBrush(AnnotationStrokeConverter.ParseHex(hex)));
            swatch.Tag = hex;
            swatch.PreviewMouseLeftButtonDown += (_, e) =>
            {
                SelectColor(hex);
                e.Handled = true;
            };
            SwatchPanel.Children.Add(swatch);
            _swatches.Add(swatch);
        }

        // The gradient swatch goes last and has no Tag, so RefreshSelectionRing skips it.
        var customSwatch = BuildSwatch(BuildCustomColorBrush());
        customSwatch.PreviewMouseLeftButtonDown += (_, e) =>
        {
            PickCustomColor();
            e.Handled = true;
        };
        SwatchPanel.Children.Add(customSwatch);
    }

    /// <summary>
    /// The border starts transparent and RefreshSelectionRing swaps in the accent brush for the
    /// selected swatch; with the 2px margin each swatch takes a 52px slot.
    /// </summary>
    private static Border BuildSwatch(Brush fill)
    {
        return new Border
        {
            Width = SwatchSize,
            Height = SwatchSize,
            CornerRadius = new CornerRadius(SwatchSize / 2),
            Background = fill,
            Margin = new Thickness(2),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
    }

    private static Brush BuildCustomColorBrush()
    {
        // A diagonal red-to-green-to-blue gradient sets this swatch apart from the solid presets.
        var gradientBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        gradientBrush.GradientStops.Add(new GradientStop(Colors.Red, 0));
        gradientBrush.GradientStops.Add(new GradientStop(Colors.Lime, 0.5));
        gradientBrush.GradientStops.Add(new GradientStop(Colors.DeepSkyBlue, 1));
        return gradientBrush;
    }

    /// <summary>
    /// Loads the whole state from the host without raising events. For example, SetState("#FF0000",
    /// 4) makes both tips red, with the flip tip at 6px.
    /// </summary>
    public void SetState(
        string colorHex,
        double thicknessPx,
        ToolType style = ToolType.Pen,
        bool glowOn = false,
        string? invertedColorHex = null,
        double invertedThicknessPx = 6,
        bool isInvertedActive = false)
    {
        _selectedColor = colorHex;
        _selectedInvertedColor = invertedColorHex ?? colorHex;
        _thicknessPx = thicknessPx;
        _invertedThicknessPx = invertedThicknessPx;
        _style = style;
        _glowOn = glowOn;
        _isInvertedActive = isInvertedActive;

        // Recomputed on every load because the hosting window may have been resized since the last
        // one.
        UpdateMaxHeight();
        // Without detaching, setting Value would run ThicknessSlider_ValueChanged and echo a
        // thickness event back to the host.
        ThicknessSlider.ValueChanged -= ThicknessSlider_ValueChanged;
        ThicknessSlider.Value = isInvertedActive ? invertedThicknessPx : thicknessPx;
        ThicknessSlider.ValueChanged += ThicknessSlider_ValueChanged;
        RefreshSelectionRing();
        RefreshStyleButtons();
        RefreshGlowButton();
        RefreshTipButtons();
        RefreshLabels();
        UpdatePreview();
    }

    // Keeps the content 96px shorter than the hosting window, with a 200px floor and a 640px
    // fallback while the window has no height yet.
    private void UpdateMaxHeight()
    {
        var windowHeight = Window.GetWindow(this)?.ActualHeight;
        // windowHeight is nullable and "> 0" is false for null, so a missing window gives 640. An
        // 800px window gives 704, and a 250px window gives max(200, 154) = 200.
        ContentScrollViewer.MaxHeight = windowHeight > 0
            ? Math.Max(200, windowHeight.Value - 96)
            : 640;
    }

    private void RefreshGlowButton()
    {
        HighlightStyleButton(GlowToggleButton, _glowOn, (Brush)FindResource("AccentBrush"));
    }

    private void GlowToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The new glow value is sent with the event.
        _glowOn = !_glowOn;
        RefreshGlowButton();
        GlowToggled?.Invoke(this, _glowOn);
    }

    // Reflects the active tip (FineTip vs FatTip) — flipping between them just swaps which
    // color/size pair the swatches and slider below are bound to.
    private void RefreshTipButtons()
    {
        var accentBrush = (Brush)FindResource("AccentBrush");
        HighlightStyleButton(FineTipButton, !_isInvertedActive, accentBrush);
        HighlightStyleButton(FatTipButton, _isInvertedActive, accentBrush);
        FineTipDot.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(_selectedColor));
        FatTipDot.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(_selectedInvertedColor));
    }

    // Mirrors which tip is active so the panel itself makes it obvious whether the swatches and
    // slider below are editing the fine tip or the flip tip.
    private void RefreshLabels()
    {
        ColorLabel.Text = _isInvertedActive ? "Flip Tip Color" : "Color";
        SizeLabel.Text = _isInvertedActive ? "Flip Tip Size" : "Size";
    }

    private void FineTipButton_Click(object sender, RoutedEventArgs e) => SelectTip(false);
    private void FatTipButton_Click(object sender, RoutedEventArgs e) => SelectTip(true);

    private void SelectTip(bool isInverted)
    {
        // Clicking the already active tip returns here, so no event is raised.
        if (_isInvertedActive == isInverted) return;

        _isInvertedActive = isInverted;
        RefreshTipButtons();
        RefreshLabels();
        RefreshSelectionRing();

        // The slider is loaded with the new tip's size while detached, so the switch neither
        // copies the old size into the new tip's field nor raises a thickness event.
        ThicknessSlider.ValueChanged -= ThicknessSlider_ValueChanged;
        ThicknessSlider.Value = isInverted ? _invertedThicknessPx : _thicknessPx;
        ThicknessSlider.ValueChanged += ThicknessSlider_ValueChanged;
        UpdatePreview();

        InvertedActiveToggled?.Invoke(this, isInverted);
    }

    private void RefreshStyleButtons()
    {
        var accentBrush = (Brush)FindResource("AccentBrush");
        HighlightStyleButton(PenStyleButton, _style == ToolType.Pen, accentBrush);
        HighlightStyleButton(BrushStyleButton, _style == ToolType.Brush, accentBrush);
        HighlightStyleButton(SmallTipStyleButton, _style == ToolType.SmallTip, accentBrush);
    }

    /// <summary>
    /// An active button gets a 2px accent border, and any other button loses its border entirely;
    /// the glow and tip buttons reuse this too.
    /// </summary>
    internal static void HighlightStyleButton(System.Windows.Controls.Button button, bool isActive, Brush accent)
    {
        button.BorderBrush = isActive ? accent : Brushes.Transparent;
        button.BorderThickness = new Thickness(isActive ? 2 : 0);
    }

    private void PenStyleButton_Click(object sender, RoutedEventArgs e)
    {
        SelectStyle(ToolType.Pen);
    }

    private void BrushStyleButton_Click(object sender, RoutedEventArgs e)
    {
        SelectStyle(ToolType.Brush);
    }

    private void SmallTipStyleButton_Click(object sender, RoutedEventArgs e)
    {
        SelectStyle(ToolType.SmallTip);
    }

    private void SelectStyle(ToolType style)
    {
        // Repeated clicks on the current style raise no event.
        if (_style == style) return;
        _style = style;
        RefreshStyleButtons();
        StyleChanged?.Invoke(this, style);
    }

    private void RefreshSelectionRing()
    {
        var accentBrush = (Brush)FindResource("AccentBrush");
        // The comparison ignores case, so "#ff0000" matches a preset tagged "#FF0000". A custom
        // color that matches no preset leaves every swatch unringed.
        var selected = _isInvertedActive ? _selectedInvertedColor : _selectedColor;
        foreach (var swatch in _swatches)
        {
            var isSelected = swatch.Tag is string hex
                && string.Equals(hex, selected, StringComparison.OrdinalIgnoreCase);
            swatch.BorderBrush = isSelected ? accentBrush : Brushes.Transparent;
        }
    }

    private void UpdatePreview()
    {
        // Skips the update while PreviewDot has not been created yet.
        if (PreviewDot is null) return;

        // The dot never shrinks below 3px, so it stays visible. A slider value of 2 draws a 3px
        // dot while the text still reads "2", and 12.6 reads "13".
        var thickness = Math.Clamp(ThicknessSlider.Value, 3, 40);
        PreviewDot.Width = thickness;
        PreviewDot.Height = thickness;
        PreviewDot.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(_isInvertedActive ? _selectedInvertedColor : _selectedColor));
        SizeValueText.Text = ((int)Math.Round(ThicknessSlider.Value)).ToString();
    }

    private void SelectColor(string hex)
    {
        // Only the active tip's color and its tip dot change, and only the matching event is
        // raised; both the preset swatches and the custom picker end up here.
        if (_isInvertedActive)
        {
            _selectedInvertedColor = hex;
            RefreshSelectionRing();
            FatTipDot.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(hex));
            UpdatePreview();
            InvertedColorSelected?.Invoke(this, hex);
            return;
        }

        _selectedColor = hex;
        RefreshSelectionRing();
        FineTipDot.Fill = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(hex));
        UpdatePreview();
        ColorSelected?.Invoke(this, hex);
    }

    // Last swatch opens the OS-native color dialog (System.Windows.Forms.ColorDialog), since WPF
    // has no built-in color picker.
    private void PickCustomColor()
    {
        // The dialog opens on the active tip's current color.
        var initialHex = _isInvertedActive ? _selectedInvertedColor : _selectedColor;
        var owner = Window.GetWindow(this);
        var pickedHex = TryPickCustomColor(owner, initialHex);
        if (pickedHex is null) return;

        SelectColor(pickedHex);
    }

    /// <summary>
    /// Returns the picked color as uppercase "#RRGGBB" with alpha dropped, or null on cancel or on
    /// any exception, such as FromHtml failing to parse initialHex. For example, R=255, G=128, B=0
    /// gives "#FF8000".
    /// </summary>
    public static string? TryPickCustomColor(Window? ownerWindow, string initialHex)
    {
        try
        {
            using var dialog = new Forms.ColorDialog
            {
                FullOpen = true,
                Color = Drawing.ColorTranslator.FromHtml(initialHex),
            };

            // With no window, or a window that has no HWND yet, the dialog is shown without an
            // owner.
            var ownerHandle = ownerWindow is null
                ? IntPtr.Zero
                : new System.Windows.Interop.WindowInteropHelper(ownerWindow).Handle;

            var result = ownerHandle == IntPtr.Zero
                ? dialog.ShowDialog()
                : dialog.ShowDialog(new Win32WindowHandle(ownerHandle));

            if (result != Forms.DialogResult.OK) return null;

            return $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Thin IWin32Window adapter around a raw HWND owner.
    private sealed class Win32WindowHandle(IntPtr handle) : Forms.IWin32Window
    {
        public IntPtr Handle { get; } = handle;
    }

    private void ThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Code-driven writes detach this handler, so it sees user changes only. It stores the
        // value in the active tip's field and then raises the event for that tip.
        if (_isInvertedActive)
            _invertedThicknessPx = e.NewValue;
        else
            _thicknessPx = e.NewValue;
        UpdatePreview();
        if (_isInvertedActive)
            InvertedThicknessChanged?.Invoke(this, e.NewValue);
        else
            ThicknessChanged?.Invoke(this, e.NewValue);
    }
}
