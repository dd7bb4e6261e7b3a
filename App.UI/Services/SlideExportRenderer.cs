/*
 * Renders a slide to PNG bytes by building a non-editable SlideCanvas off-screen and laying it out
 * at 1920x1080. It then forces the fully revealed state, starts the canvas's video and GIF
 * visuals, and polls until they report ready or three seconds pass. Finally the canvas is drawn
 * into a RenderTargetBitmap at double resolution and encoded as PNG. Each call builds its own
 * canvas, so calls share no state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Core.Models;
using App.Presentation;
using App.UI.Views;

namespace App.UI.Services;

/// <summary>
/// Renders a single 1920x1080 <see cref="Slide"/> to a PNG at twice that size by hosting
/// the existing <see cref="SlideCanvas"/> off-screen and asking WPF to paint its visual tree.
/// This keeps the export consistent with the in-app slide preview without the export
/// pipeline needing to duplicate the rendering logic.
/// </summary>
public static class SlideExportRenderer
{
    private const int Width = 1920;
    private const int Height = 1080;
    /// <summary>
    /// With 96 DPI as the base, a scale of 2 gives 192 DPI and a 3840x2160 bitmap that still maps
    /// the 1920x1080 layout edge to edge.
    /// </summary>
    private const double ExportScale = 2.0;
    private static readonly TimeSpan MediaReadyTimeout = TimeSpan.FromSeconds(3.0);

    public static async Task<byte[]> RenderToPngAsync(Slide slide)
    {
        var canvas = new SlideCanvas
        {
            Slide = slide,
            IsEditable = false,
            Width = Width,
            Height = Height
        };

        // The canvas is not hosted in any window, so layout is run by hand before any element
        // visual is looked up or rendered.
        canvas.Measure(new Size(Width, Height));
        canvas.Arrange(new Rect(0, 0, Width, Height));
        canvas.UpdateLayout();

        // Snap reveal frames to the steady-state (fully revealed) look;
        // the export is a single static frame of the slide, not an animation.
        RevealController.ApplyState(
            slide,
            RevealController.MaxRevealStep(slide),
            canvas.GetElementVisual);
        // Layout runs again so the visibility changes made by ApplyState are in place before media
        // is started and the frame is drawn.
        canvas.UpdateLayout();

        InitializeMediaElements(slide, canvas);
        await WaitForMediaReadyAsync(slide, canvas);

        // Rendering to RenderTargetBitmap requires the dispatcher thread.
        var pixelWidth = (int)Math.Ceiling(Width * ExportScale);
        var pixelHeight = (int)Math.Ceiling(Height * ExportScale);
        const double baseDpi = 96.0;
        var dpi = baseDpi * ExportScale;
        var rtb = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(canvas);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static void InitializeMediaElements(Slide slide, SlideCanvas canvas)
    {
        foreach (var element in slide.Elements.Where(
                     e => e.Kind is ElementKind.Video or ElementKind.Gif))
        {
            var visual = canvas.GetElementVisual(element);
            if (visual == null)
                continue;

            var video = FindDescendant<MediaElement>(visual);
            if (video != null)
                SlideCanvas.InitializeVideoElement(video);

            var gifImage = FindDescendant<Image>(visual);
            if (gifImage != null)
                SlideCanvas.InitializeGifElement(gifImage, element);
        }
    }

    private static async Task WaitForMediaReadyAsync(Slide slide, SlideCanvas canvas)
    {
        var mediaElements = slide.Elements
            .Where(e => e.Kind is ElementKind.Video or ElementKind.Gif)
            .Select(canvas.GetElementVisual)
            .OfType<FrameworkElement>()
            .ToList();
        if (mediaElements.Count == 0)
            return;

        // Failing to become ready is not an error: at the deadline the loop simply ends and the
        // frame is drawn as it stands. With a check every 50 ms, that is about 60 checks at most.
        var deadline = DateTime.UtcNow + MediaReadyTimeout;
        while (DateTime.UtcNow < deadline
               && !mediaElements.All(IsMediaReady))
        {
            await Task.Delay(50);
        }
    }

    private static bool IsMediaReady(FrameworkElement visual)
    {
        var video = FindDescendant<MediaElement>(visual);
        if (video != null)
            return video.NaturalDuration.HasTimeSpan;

        var gifImage = FindDescendant<Image>(visual);
        // A GIF image whose Tag is not a GifPlaybackState has nothing to wait for, so it counts as
        // ready.
        if (gifImage != null)
            return gifImage.Tag is not GifPlaybackState state || state.IsFirstFrameReady;

        // A visual with neither a MediaElement nor an Image inside never holds up the wait.
        return true;
    }

    /// <summary>
    /// Depth-first search that checks each child before that child's descendants and returns the
    /// first match in child order, or null when the subtree has none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                return typed;
            var nested = FindDescendant<T>(child);
            if (nested != null)
                return nested;
        }
        return null;
    }

}
