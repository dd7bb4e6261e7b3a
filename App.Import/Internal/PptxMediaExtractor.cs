using DocumentFormat.OpenXml.Packaging;

namespace App.Import.Internal;

// Writes embedded picture/background images found in a PPTX to a caller-provided folder, so the
// rest of the importer can reference a stable on-disk path instead of holding an open OPC stream.
internal class PptxMediaExtractor
{
    /// <summary>
    /// Case-insensitive so content types such as "IMAGE/PNG" still map.
    /// </summary>
    private static readonly Dictionary<string, string> ExtensionByContentType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = ".png",
        ["image/jpeg"] = ".jpg",
        ["image/jpg"] = ".jpg",
        ["image/gif"] = ".gif",
        ["image/bmp"] = ".bmp",
        ["image/tiff"] = ".tiff",
        ["image/x-icon"] = ".ico"
    };

    /// <summary>
    /// These vector formats are refused because the importer has no raster form for them.
    /// </summary>
    private static readonly HashSet<string> UnsupportedVectorContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/x-emf",
        "image/x-wmf"
    };

    private readonly string _mediaFolder;
    /// <summary>
    /// Shared across the deck so every extracted image gets a unique file name in the one folder.
    /// </summary>
    private int _counter;

    public PptxMediaExtractor(string mediaFolder)
    {
        _mediaFolder = mediaFolder;
        // Created once at construction, so the folder exists even when the deck holds no images.
        Directory.CreateDirectory(_mediaFolder);
    }

    // Returns a "media/"-prefixed forward-slash path (e.g. "media/img1.png"), or null when this
    // content type has no supported raster representation (EMF/WMF), with skipReason explaining why.
    public string? Extract(ImagePart imagePart, out string? skipReason)
    {
        if (UnsupportedVectorContentTypes.Contains(imagePart.ContentType))
        {
            skipReason = $"image uses unsupported vector format ({imagePart.ContentType}), skipped";
            return null;
        }

        var extension = ExtensionByContentType.TryGetValue(imagePart.ContentType, out var mapped)
            ? mapped
            : ".png";

        var fileName = $"img{++_counter}{extension}";
        var outputPath = Path.Combine(_mediaFolder, fileName);

        using (var sourceStream = imagePart.GetStream())
        using (var destinationStream = File.Create(outputPath))
        {
            sourceStream.CopyTo(destinationStream);
        }

        skipReason = null;
        // The returned path always starts with "media/", whatever the folder passed in is named.
        return $"media/{fileName}";
    }
}
