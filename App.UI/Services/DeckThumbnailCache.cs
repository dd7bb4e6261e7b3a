using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Core.Models;

namespace App.UI.Services;

/// <summary>
/// Manages the on-disk cache of deck navigator thumbnails — the first slide of each
/// deck rendered to a PNG via an off-screen <see cref="App.UI.Views.SlideCanvas"/>.
/// </summary>
public static class DeckThumbnailCache
{
    /// <summary>
    /// Thumbnails are keyed by deck id, so one PNG per deck.
    /// </summary>
    private static readonly string CacheFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ValvaLio",
        "thumbnails");

    /// <summary>
    /// Keeps one running render per deck so concurrent requests share it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Task> InFlight = new();

    public static bool TryGetPath(Guid deckId, out string path)
    {
        path = Path.Combine(CacheFolder, $"{deckId:N}.png");
        return File.Exists(path);
    }

    /// <summary>
    /// Starts (or joins) an off-screen render for the given deck and writes a PNG.
    /// Safe to call repeatedly — concurrent calls for the same deck share one task.
    /// The caller should check <see cref="TryGetPath"/> for the result. The file
    /// write is awaited.
    /// </summary>
    public static Task GenerateAsync(Guid deckId, Deck deck)
    {
        var task = InFlight.GetOrAdd(deckId, id => GenerateCoreAsync(id, deck));
        // A run that finished before GetOrAdd stored it (a deck with no slides) removed nothing
        // in its finally, so it is removed here, or it would answer every later call.
        if (task.IsCompleted) InFlight.TryRemove(new KeyValuePair<Guid, Task>(deckId, task));
        return task;
    }

    private static async Task GenerateCoreAsync(Guid deckId, Deck deck)
    {
        try
        {
            var firstSlide = deck.Slides
                .OrderBy(s => s.Order)
                .FirstOrDefault();
            // A deck with no slides writes no thumbnail.
            if (firstSlide == null) return;

            var pngBytes = await SlideExportRenderer.RenderToPngAsync(firstSlide);

            Directory.CreateDirectory(CacheFolder);
            var path = Path.Combine(CacheFolder, $"{deckId:N}.png");
            // Write to a temp name and swap so a concurrent reader
            // never sees a half-written file.
            var tempPath = path + ".tmp";
            await File.WriteAllBytesAsync(tempPath, pngBytes);
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Best-effort cache: rendering or writing failures are ignored.
        }
        finally
        {
            // Removed in finally, so a failed render can be retried by a later call.
            InFlight.TryRemove(deckId, out _);
        }
    }
}
