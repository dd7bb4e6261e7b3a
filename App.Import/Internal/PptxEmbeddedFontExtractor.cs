using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace App.Import.Internal;

internal class PptxEmbeddedFontExtractor
{
    private readonly string _fontsFolder;
    /// <summary>
    /// Shared across all font groups so every group gets a distinct numbered folder.
    /// </summary>
    private int _counter;

    public PptxEmbeddedFontExtractor(string fontsFolder)
    {
        _fontsFolder = fontsFolder;
    }

    // Returns typeface name -> path to a real .ttf/.otf file written to disk.
    // Embedded fonts are .fntdata blobs (FontPart) in the EOT wrapper format. Each
    // embedded-font group gets its own subfolder containing exactly one file.
    public Dictionary<string, string> Extract(PresentationPart presentationPart)
    {
        var result = new Dictionary<string, string>();

        // Null-tolerate the EmbeddedFontList itself, not just its inner elements: some .pptx files
        // omit the whole element.
        var fonts = presentationPart.Presentation?.EmbeddedFontList?.Elements<EmbeddedFont>();
        if (fonts is null) return result;

        foreach (var font in fonts)
        {
            var typeface = font.Font?.Typeface?.Value;

            // Regular, then bold, then italic, then bold-italic -- whichever direct slot has an id.
            var fontId = font.RegularFont?.Id?.Value
                         ?? font.BoldFont?.Id?.Value
                         ?? font.ItalicFont?.Id?.Value
                         ?? font.BoldItalicFont?.Id?.Value;

            // A font with no typeface name or no style id cannot be keyed or located, so it is
            // skipped.
            if (typeface is null || fontId is null) continue;

            // Only the first style slot found is extracted, so one file represents the whole
            // group.
            if (!presentationPart.TryGetPartById(fontId, out var part) || part is not FontPart fontPart) continue;

            using var stream = fontPart.GetStream();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);

            byte[]? fontBytes;
            try
            {
                // Decode already returns null for these exceptions; this catch is a second net so
                // one bad blob never stops the import.
                fontBytes = PptxEotFontDecoder.Decode(buffer.ToArray());
            }
            catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException)
            {
                // One unparseable blob never fails an otherwise-valid import; the font is just skipped.
                continue;
            }
            if (fontBytes is null) continue;

            // Each embedded-font group gets its own folder containing exactly one file.
            var perFontFolder = Path.Combine(_fontsFolder, (++_counter).ToString());
            Directory.CreateDirectory(perFontFolder);
            // The file is always named font.ttf even when the payload is CFF OpenType or a
            // collection; the signature check, not the name, decides validity.
            var fontFileOutputPath = Path.Combine(perFontFolder, "font.ttf");
            File.WriteAllBytes(fontFileOutputPath, fontBytes);
            // A repeated typeface overwrites the earlier entry, so the last group wins while its
            // earlier folder stays on disk.
            result[typeface] = fontFileOutputPath;
        }

        return result;
    }
}
