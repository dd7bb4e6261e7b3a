using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using App.Core.Services;

namespace App.UI.Converters;

/// <summary>
/// Slides name their media as "media/…" inside the open deck; <see cref="WorkingMediaLocator"/>
/// turns that into a file. As a single binding it gives the file's URI (video source); as a
/// multi binding of (path, decode width) it gives the picture, decoded no wider than a positive
/// width so thumbnails do not hold full-size bitmaps. A missing or undecodable file shows
/// nothing, as for GIFs.
/// </summary>
public class MediaPathConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Resolve(value) is { } path ? new Uri(path, UriKind.Absolute) : DependencyProperty.UnsetValue;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length == 0 || Resolve(values[0]) is not { } path)
            return DependencyProperty.UnsetValue;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file now, so the deck's media file is not kept open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            if (values.Length > 1 && values[1] is int decodeWidth && decodeWidth > 0)
                bitmap.DecodePixelWidth = decodeWidth;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    private static string? Resolve(object value)
        => value is string relative && WorkingMediaLocator.ResolveAbsolutePath(relative) is { } path
           && File.Exists(path)
            ? path
            : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
