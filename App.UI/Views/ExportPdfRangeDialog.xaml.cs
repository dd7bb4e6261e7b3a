/*
 * Modal dialog that picks the slides to export. All Slides leaves SelectedSlideNumbers null,
 * Custom takes the checked items of a checklist, and the range mode takes From–To inclusive.
 * Export validates the choice, sets the numbers and sets DialogResult true, which closes the
 * window; invalid input shows an inline error and leaves the dialog open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using App.Core.Mvvm;

namespace App.UI.Views;

public partial class ExportPdfRangeDialog : Window
{
    /// <summary>1-indexed slide numbers in the order they should appear in the export.</summary>
    public IReadOnlyList<int>? SelectedSlideNumbers { get; private set; }

    /// <summary>
    /// Upper bound for range validation.
    /// </summary>
    private readonly int _totalSlides;

    public ExportPdfRangeDialog(int totalSlides)
    {
        InitializeComponent();
        _totalSlides = totalSlides;
        AllSlidesRadio.Content = $"All Slides ({totalSlides})";

        // One item per slide, 1 to totalSlides; 0 slides gives an empty list, and a negative count
        // makes Enumerable.Range throw.
        var items = Enumerable.Range(1, totalSlides).Select(n => new SlideCheckItem(n)).ToList();
        SlideChecklist.ItemsSource = items;
    }

    private void RangeRadio_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // Returns while ErrorText is not yet connected; switching mode clears a stale error.
        if (ErrorText == null)
        {
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        if (RangeRadio.IsChecked == true)
        {
            FromBox.Focus();
        }
    }

    private void CustomRadio_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (ErrorText == null)
        {
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        CustomSelectionPanel.Visibility = CustomRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllChecked(true);
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllChecked(false);
    }

    private void SetAllChecked(bool isChecked)
    {
        // The cast relies on ItemsSource still being the List set in the constructor.
        foreach (var item in (List<SlideCheckItem>)SlideChecklist.ItemsSource)
        {
            item.IsChecked = isChecked;
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (AllSlidesRadio.IsChecked == true)
        {
            // Null means every slide, as opposed to an empty list.
            SelectedSlideNumbers = null;
            DialogResult = true;
            return;
        }

        if (CustomRadio.IsChecked == true)
        {
            // Order follows the checklist, so the numbers come out ascending.
            var checkedNumbers = ((List<SlideCheckItem>)SlideChecklist.ItemsSource)
                .Where(i => i.IsChecked)
                .Select(i => i.Number)
                .ToList();

            if (checkedNumbers.Count == 0)
            {
                ShowError("Select at least one slide.");
                return;
            }

            SelectedSlideNumbers = checkedNumbers;
            DialogResult = true;
            return;
        }

        // Range mode is the fallback when neither other radio is checked.
        if (!int.TryParse(FromBox.Text, out var from) || !int.TryParse(ToBox.Text, out var to))
        {
            ShowError("Enter slide numbers (e.g. 1 and 10).");
            return;
        }

        // With 12 slides, 3 to 7 passes while 0 to 5, 3 to 13 and 8 to 3 fail.
        if (from < 1 || to > _totalSlides || from > to)
        {
            ShowError($"Slides must be between 1 and {_totalSlides}, and the first number can't be greater than the second.");
            return;
        }

        // The count is to − from + 1, so 3 to 7 yields [3, 4, 5, 6, 7].
        SelectedSlideNumbers = Enumerable.Range(from, to - from + 1).ToList();
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes the dialog without setting SelectedSlideNumbers.
        DialogResult = false;
    }

    private sealed class SlideCheckItem : ObservableObject
    {
        public SlideCheckItem(int number)
        {
            Number = number;
        }

        public int Number { get; }
        public string DisplayName => $"Slide {Number}";

        /// <summary>
        /// True by default, so every slide starts checked.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
