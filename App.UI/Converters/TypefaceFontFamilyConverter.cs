using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using App.Core.Services;

namespace App.UI.Converters;

/// <summary>
/// A deck may carry its own fonts; <see cref="WorkingFontLocator"/> finds those, and any other
/// typeface name is left to the fonts installed on the machine.
/// </summary>
public class TypefaceFontFamilyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string name && !string.IsNullOrWhiteSpace(name)
            ? WorkingFontLocator.Resolve(name) ?? new FontFamily(name)
            : DependencyProperty.UnsetValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
