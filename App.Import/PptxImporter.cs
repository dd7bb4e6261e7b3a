/*
 * Converts a .pptx file into a Deck: it opens the package read-only, writes embedded fonts and
 * images under the media folder, and builds one Slide per entry of the presentation's slide id
 * list, in that order. Each slide gets a color resolver built from its master's theme and clrMap,
 * which the background resolver, text extractor and shape-tree parser all share. A single media
 * extractor serves every slide, so its file counter keeps image names distinct across the whole
 * deck. Slides that cannot be opened or that throw during import are left out, and each loss or
 * parser note is reported as a one-based "slide N:" message.
 */
using App.Core.Models;
using App.Import.Internal;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Slide = App.Core.Models.Slide;

namespace App.Import;

public class PptxImporter
{
    // mediaFolder: where extracted media files are saved; it is created if missing.
    public PptxImportResult Import(string pptxPath, string mediaFolder)
    {
        var deck = new Deck { Title = Path.GetFileNameWithoutExtension(pptxPath) };
        var skipped = new List<string>();
        var mediaExtractor = new PptxMediaExtractor(mediaFolder);

        // A file that cannot be opened as a presentation, or one with no presentation part, throws
        // out of Import; only per-slide problems become skip notes.
        using var document = PresentationDocument.Open(pptxPath, isEditable: false);
        var presentationPart = document.PresentationPart
            ?? throw new InvalidDataException("This file has no presentation content.");

        var fontsFolder = Path.Combine(mediaFolder, "fonts");
        var embeddedFonts = new PptxEmbeddedFontExtractor(fontsFolder).Extract(presentationPart);

        var slideSize = presentationPart.Presentation?.SlideSize;
        // These values are the fallback when the presentation declares no slide size, and they are
        // passed to the text extractor and shape parser for every slide.
        double slideWidthEmu = slideSize?.Cx?.Value ?? 12192000;
        double slideHeightEmu = slideSize?.Cy?.Value ?? 6858000;

        var slideIds = presentationPart.Presentation?.SlideIdList?
            .Elements<SlideId>().ToList() ?? new List<SlideId>();

        int order = 0;
        foreach (var slideId in slideIds)
        {
            var relId = slideId.RelationshipId?.Value;
            // order advances on every path, including skips, so each slide's Order matches its
            // position in the id list; the Order values in deck.Slides can therefore have gaps.
            if (relId == null || !presentationPart.TryGetPartById(relId, out var part) || part is not SlidePart slidePart)
            {
                skipped.Add($"slide {order + 1}: could not be opened, skipped");
                order++;
                continue;
            }

            try
            {
                var slide = ImportSlide(slidePart, deck.Id, order, slideWidthEmu, slideHeightEmu,
                    mediaExtractor, skipped);
                deck.Slides.Add(slide);
            }
            catch (Exception ex)
            {
                // Any exception from one slide drops that whole slide, including any elements
                // already parsed, and the loop continues with the next slide.
                skipped.Add($"slide {order + 1}: failed to import ({ex.Message}), skipped entirely");
            }

            order++;
        }

        return new PptxImportResult { Deck = deck, MediaFolder = mediaFolder, SkippedNotes = skipped, EmbeddedFonts = embeddedFonts };
    }

    private static Slide ImportSlide(SlidePart slidePart, Guid deckId, int order,
        double slideWidthEmu, double slideHeightEmu,
        PptxMediaExtractor mediaExtractor, List<string> skipped)
    {
        var slide = new Slide { DeckId = deckId, Order = order, Type = SlideType.Content };

        var colorResolver = BuildColorResolver(slidePart);

        var bg = new PptxBackgroundResolver(colorResolver, mediaExtractor).Resolve(slidePart);
        slide.BackgroundColor = bg.Color;
        slide.BackgroundImagePath = bg.ImagePath;

        var shapeTree = slidePart.Slide?.CommonSlideData?.ShapeTree;
        // Without a shape tree, the slide still keeps its resolved background but gets no
        // elements.
        if (shapeTree == null) return slide;

        var textExtractor = new PptxTextExtractor(colorResolver, slideHeightEmu);
        var parser = new PptxShapeTreeParser(slidePart, textExtractor, colorResolver,
            mediaExtractor, slideWidthEmu, slideHeightEmu);

        foreach (var element in parser.Parse(shapeTree, slide.Id))
            slide.Elements.Add(element);

        // Each parser note is prefixed with the one-based slide number, so notes from every slide
        // can share one list.
        foreach (var note in parser.SkippedNotes)
            skipped.Add($"slide {order + 1}: {note}");

        return slide;
    }

    private static PptxColorResolver BuildColorResolver(SlidePart slidePart)
    {
        // A slide without a layout or master gets a resolver with no theme slots and no clrMap, so
        // every scheme color falls back to the resolver's default hex.
        var master = slidePart.SlideLayoutPart?.SlideMasterPart;
        var colorScheme = master?.ThemePart?.Theme?.ThemeElements?.ColorScheme;
        var colorMap = master?.SlideMaster?.ColorMap;
        return new PptxColorResolver(colorScheme, colorMap);
    }
}

public class PptxImportResult
{
    public required Deck Deck { get; init; }
    public required string MediaFolder { get; init; }
    public IReadOnlyList<string> SkippedNotes { get; init; } = Array.Empty<string>();
    // Typeface name -> path of a real .ttf/.otf file on disk (already written by the importer),
    // one entry per embedded font group. Empty when the .pptx has no embedded fonts.
    public IReadOnlyDictionary<string, string> EmbeddedFonts { get; init; }
        = new Dictionary<string, string>();
}
