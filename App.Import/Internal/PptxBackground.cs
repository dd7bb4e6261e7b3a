using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Background = DocumentFormat.OpenXml.Presentation.Background;
using BlipFill = DocumentFormat.OpenXml.Drawing.BlipFill;

namespace App.Import.Internal;

/// <summary>
/// At most one of Color and ImagePath is set by the resolver; both null means no background was
/// found.
/// </summary>
internal record PptxBackground(string? Color, string? ImagePath);

// Resolves a slide's background by walking from the slide up to its layout and then the layout's
// master, stopping at the first level whose `<p:bg>` yields something usable. A layout routinely
// leaves its `<p:bg>` empty while its master holds the real background, so falling back explicitly matters.
internal class PptxBackgroundResolver
{
    private readonly PptxColorResolver _colorResolver;
    private readonly PptxMediaExtractor _mediaExtractor;

    public PptxBackgroundResolver(PptxColorResolver colorResolver, PptxMediaExtractor mediaExtractor)
    {
        _colorResolver = colorResolver;
        _mediaExtractor = mediaExtractor;
    }

    public PptxBackground Resolve(SlidePart slidePart)
    {
        var layoutPart = slidePart.SlideLayoutPart;
        var masterPart = layoutPart?.SlideMasterPart;

        // Each level is asked only if every level below it returned null.
        return TryResolve(slidePart, slidePart.Slide?.CommonSlideData?.Background)
            ?? TryResolve(layoutPart, layoutPart?.SlideLayout?.CommonSlideData?.Background)
            ?? TryResolve(masterPart, masterPart?.SlideMaster?.CommonSlideData?.Background)
            ?? new PptxBackground(null, null);
    }

    // Returns null when this level's `Background` element exists but contributes nothing usable,
    // so the caller continues up to the next level instead of stopping at an empty background.
    private PptxBackground? TryResolve(OpenXmlPart? part, Background? background)
    {
        // A missing part or missing bg element means this level says nothing, so the next level up
        // is tried.
        if (part is null || background is null) return null;

        if (background.BackgroundProperties is { } backgroundProperties)
        {
            var solidFill = backgroundProperties.GetFirstChild<SolidFill>();
            if (solidFill is not null) return Wrap(_colorResolver.ResolveSolidFill(solidFill));

            // Flatten a gradient background to its first stop rather than implementing gradient
            // rendering.
            var gradientFill = backgroundProperties.GetFirstChild<GradientFill>();
            var gradientStop = gradientFill?.GradientStopList?.Elements<GradientStop>().FirstOrDefault();
            if (gradientStop is not null) return Wrap(_colorResolver.ResolveSolidFill(gradientStop));

            var embedId = backgroundProperties.GetFirstChild<BlipFill>()?.Blip?.Embed?.Value;
            if (embedId is not null && part.GetPartById(embedId) is ImagePart imagePart)
            {
                // An EMF/WMF picture returns null here, so this level counts as unusable and the
                // search continues upward.
                var extractedPath = _mediaExtractor.Extract(imagePart, out _);
                if (extractedPath is not null) return new PptxBackground(null, extractedPath);
            }

            // Once bgPr exists but holds no usable solid, gradient or picture fill, null is
            // returned rather than falling to bgRef, so the next level is tried.
            return null;
        }

        var styleColor = _colorResolver.ResolveSolidFill(background.BackgroundStyleReference);
        return styleColor is null ? null : Wrap(styleColor);
    }

    private static PptxBackground? Wrap(string? color) =>
        color is null ? null : new PptxBackground(color, null);
}
