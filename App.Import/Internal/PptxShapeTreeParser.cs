/*
 * Converts the children of a slide's shape tree into editor SlideElements, with position and size
 * given as fractions of the slide. It recurses into groups with a transform built from each
 * group's frames. ParseChildren dispatches each child by type. Each handler resolves geometry
 * first, then picks one element kind and asks the text, color and media helpers for its content or
 * paint. Most shapes that cannot be converted are recorded in SkippedNotes instead of failing the
 * slide. The z-index counter is instance state shared by every Parse call on the same parser.
 */
using System.Linq;
using App.Core.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace App.Import.Internal;

/// <summary>
/// Walks a slide's shape tree (recursively descending into groups) and produces
/// editor SlideElements. Shape kinds the editor cannot represent are skipped with a note.
/// </summary>
internal class PptxShapeTreeParser(
    SlidePart slidePart,
    PptxTextExtractor textExtractor,
    PptxColorResolver colorResolver,
    PptxMediaExtractor mediaExtractor,
    double slideWidthEmu,
    double slideHeightEmu)
{
    /// <summary>
    /// Readable reasons for shapes that were dropped or failed, appended by the handlers and never
    /// cleared here.
    /// </summary>
    public List<string> SkippedNotes { get; } = new();

    /// <summary>
    /// Incremented once per created element and not reset by Parse, so a parser reused across
    /// slides keeps counting upward.
    /// </summary>
    private int _zIndex;

    public List<SlideElement> Parse(ShapeTree shapeTree, Guid slideId)
    {
        var elements = new List<SlideElement>();
        // Top-level shapes start with the identity transform; only groups replace it.
        ParseChildren(shapeTree, EmuTransform.Identity, slideId, elements);
        return elements;
    }

    private void ParseChildren(OpenXmlCompositeElement container, EmuTransform transform, Guid slideId, List<SlideElement> elements)
    {
        foreach (var child in container.ChildElements)
        {
            try
            {
                // Children that match no case, such as the tree's own property elements, are
                // ignored without a note.
                switch (child)
                {
                    case GroupShape group:
                        ParseGroup(group, transform, slideId, elements);
                        break;
                    case P.Shape shape:
                        ParseShape(shape, transform, slideId, elements);
                        break;
                    case P.Picture picture:
                        ParsePicture(picture, transform, slideId, elements);
                        break;
                    case ConnectionShape connector:
                        ParseConnector(connector, transform, slideId, elements);
                        break;
                    case GraphicFrame frame:
                        SkippedNotes.Add($"{DescribeFrame(frame)} not supported, skipped");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The failing child is recorded and the loop moves on to its siblings; elements
                // already added stay in the list.
                SkippedNotes.Add($"a shape failed to import ({ex.Message}), skipped");
            }
        }
    }

    private void ParseGroup(GroupShape group, EmuTransform transform, Guid slideId, List<SlideElement> elements)
    {
        var xfrm = group.GroupShapeProperties?.TransformGroup;
        // Without all four frame parts, the group's children are parsed with the parent's
        // transform unchanged.
        if (xfrm?.Offset is null || xfrm.Extents is null
            || xfrm.ChildOffset is null || xfrm.ChildExtents is null)
        {
            ParseChildren(group, transform, slideId, elements);
            return;
        }

        // ComposeGroup gets the group's frame (offset, extents) and its child frame (child offset,
        // child extents). Its result becomes the transform for the group's children, so nested
        // groups compose level by level.
        var composed = transform.ComposeGroup(
            xfrm.Offset.X!.Value, xfrm.Offset.Y!.Value, xfrm.Extents.Cx!.Value, xfrm.Extents.Cy!.Value,
            xfrm.ChildOffset.X!.Value, xfrm.ChildOffset.Y!.Value,
            xfrm.ChildExtents.Cx!.Value, xfrm.ChildExtents.Cy!.Value);

        ParseChildren(group, composed, slideId, elements);
    }

    private void ParseShape(P.Shape shape, EmuTransform transform, Guid slideId,
        List<SlideElement> elements)
    {
        // A shape with no offset or extents yields no element and no note. A non-null geometry
        // also means ShapeProperties exists, which the ! operators below rely on.
        var geometry = ResolveGeometry(shape.ShapeProperties?.Transform2D, transform);
        if (geometry is null)
            return;

        // Text takes precedence over decorations.
        var textInfo = textExtractor.Extract(shape.TextBody, transform.ScaleY);
        if (textInfo is not null)
        {
            elements.Add(NewElement(slideId, ElementKind.Text, geometry.Value, el =>
            {
                el.Text = textInfo.Text;
                el.FontSize = textInfo.FontSize;
                el.Bold = textInfo.Bold;
                el.Color = textInfo.Color;
                el.FontFamily = textInfo.FontFamily;
                el.LineSpacing = textInfo.LineSpacing;
                el.TextAlign = textInfo.TextAlign;
                el.TextAnchor = textInfo.TextAnchor;
            }));
            return;
        }

        // After text, the checks run in order: rectangle presets, line and connector presets,
        // custom geometry, then any other shape drawn as its bounding rectangle. Each branch
        // returns, so a shape yields at most one element.
        var preset = shape.ShapeProperties?.GetFirstChild<A.PresetGeometry>()?.Preset?.Value;
        if (preset is not null && IsRectanglePreset(preset.Value))
        {
            if (!AddShapeElement(elements, slideId, ElementKind.Rectangle, geometry.Value, shape.ShapeProperties!))
                SkippedNotes.Add("rectangle has no visible fill or stroke, skipped");
            return;
        }

        if (preset is not null && IsLinePreset(preset.Value))
        {
            // AddShapeElement resolves fill only for rectangles, so a line or arrow is kept only
            // with a visible stroke.
            var kind = HasArrowhead(shape.ShapeProperties) ? ElementKind.ArrowLine : ElementKind.Line;
            if (!AddShapeElement(elements, slideId, kind, geometry.Value, shape.ShapeProperties!))
                SkippedNotes.Add($"{kind.ToString().ToLowerInvariant()} has no visible stroke, skipped");
            return;
        }

        var customGeometry = shape.ShapeProperties?.GetFirstChild<A.CustomGeometry>();
        if (customGeometry is not null)
        {
            if (!TryAddCustomGeometryElement(elements, slideId, geometry.Value, shape.ShapeProperties!, customGeometry))
                SkippedNotes.Add("custom-geometry shape has no visible fill or stroke, skipped");
            return;
        }

        // Fallback: the shape is approximated by a rectangle over its bounds, kept only if it has
        // a fill or stroke.
        if (!AddShapeElement(elements, slideId, ElementKind.Rectangle, geometry.Value, shape.ShapeProperties!))
        {
            var shapeType = preset?.ToString() ?? "shape";
            SkippedNotes.Add($"shape type '{shapeType}' has no visible fill, skipped");
        }
    }

    private bool TryAddCustomGeometryElement(List<SlideElement> elements, Guid slideId,
        (double X, double Y, double Width, double Height, double Rotation) geometry,
        P.ShapeProperties shapeProperties,
        A.CustomGeometry customGeometry)
    {
        // A shape filled with an image becomes an image element.
        var blip = shapeProperties?.GetFirstChild<A.BlipFill>()?.Blip;
        var embedId = blip?.Embed?.Value;
        // If the image cannot be extracted, the shape falls through to being drawn as a path.
        if (embedId is not null && slidePart.GetPartById(embedId) is ImagePart imagePart)
        {
            var imagePath = mediaExtractor.Extract(imagePart, out _);
            if (imagePath is not null)
            {
                var opacity = ResolveOpacity(blip);
                elements.Add(NewElement(slideId, ElementKind.Image, geometry, el =>
                {
                    el.ImagePath = imagePath;
                    el.Opacity = opacity;
                }));
                return true;
            }
        }

        // Keep the geometry itself, but drop shapes with no visible paint,
        // such as transparent helper/connector paths exported by PowerPoint.
        var pathData = PptxPathGeometryBuilder.Build(customGeometry);
        // An unusable path and missing paint both return false, and the caller reports either with
        // the same note.
        if (pathData is null)
            return false;

        var fillColor = ResolveShapeFillColor(shapeProperties);
        var (strokeColor, strokeThickness) = ResolveStroke(shapeProperties);
        if (fillColor is null && strokeColor is null)
            return false;

        elements.Add(NewElement(slideId, ElementKind.Path, geometry, el =>
        {
            el.PathData = pathData;
            el.FillColor = fillColor;
            el.StrokeColor = strokeColor;
            el.StrokeThickness = strokeThickness;
        }));
        return true;
    }

    private void ParsePicture(P.Picture picture, EmuTransform transform, Guid slideId, List<SlideElement> elements)
    {
        var geometry = ResolveGeometry(picture.ShapeProperties?.Transform2D, transform);
        if (geometry is null)
            return;

        var blip = picture.BlipFill?.Blip;
        var embedId = blip?.Embed?.Value;
        // A missing embed id and a relationship that is not an image part both end here.
        if (embedId is null || slidePart.GetPartById(embedId) is not ImagePart imagePart)
        {
            SkippedNotes.Add("image reference could not be resolved, skipped");
            return;
        }

        var relativePath = mediaExtractor.Extract(imagePart, out var error);
        if (relativePath is null)
        {
            // Uses the extractor's own message when it supplies one.
            SkippedNotes.Add(error ?? "image could not be extracted, skipped");
            return;
        }

        var opacity = ResolveOpacity(blip);
        elements.Add(NewElement(slideId, ElementKind.Image, geometry.Value, el =>
        {
            el.ImagePath = relativePath;
            el.Opacity = opacity;
        }));
    }

    private void ParseConnector(ConnectionShape connector, EmuTransform transform, Guid slideId, List<SlideElement> elements)
    {
        var geometry = ResolveGeometry(connector.ShapeProperties?.Transform2D, transform);
        if (geometry is null)
            return;

        var kind = HasArrowhead(connector.ShapeProperties) ? ElementKind.ArrowLine : ElementKind.Line;
        if (!AddShapeElement(elements, slideId, kind, geometry.Value, connector.ShapeProperties!))
            SkippedNotes.Add($"{kind.ToString().ToLowerInvariant()} has no visible stroke, skipped");
    }

    private bool AddShapeElement(List<SlideElement> elements, Guid slideId, ElementKind kind,
        (double X, double Y, double Width, double Height, double Rotation) geometry,
        P.ShapeProperties shapeProperties)
    {
        var (strokeColor, strokeThickness) = ResolveStroke(shapeProperties);
        // Only rectangles are filled; lines and arrows are judged by stroke alone.
        var fillColor = kind == ElementKind.Rectangle ? ResolveShapeFillColor(shapeProperties) : null;

        if (strokeColor is null && fillColor is null)
            return false; // invisible decoration

        elements.Add(NewElement(slideId, kind, geometry, el =>
        {
            el.StrokeColor = strokeColor;
            el.StrokeThickness = strokeThickness;
            el.FillColor = fillColor;
        }));
        return true;
    }

    #region Paint resolution

    private string? ResolveShapeFillColor(P.ShapeProperties shapeProperties)
    {
        // A solid fill wins over a gradient. Any other fill, including no fill, resolves to null.
        var solidFill = shapeProperties?.GetFirstChild<A.SolidFill>();
        if (solidFill is not null)
            return colorResolver.ResolveSolidFill(solidFill);

        // Gradients are approximated by their first non-transparent stop.
        return ResolveFirstGradientStop(shapeProperties?.GetFirstChild<A.GradientFill>());
    }

    private (string? color, double? thickness) ResolveStroke(P.ShapeProperties shapeProperties)
    {
        var outline = shapeProperties?.GetFirstChild<A.Outline>();
        // No outline at all, or an explicit noFill outline, means no stroke.
        if (outline is null || outline.GetFirstChild<A.NoFill>() is not null)
            return (null, null);

        string? color = null;
        var solidFill = outline.GetFirstChild<A.SolidFill>();
        if (solidFill is not null)
            color = colorResolver.ResolveSolidFill(solidFill);
        else
            color = ResolveFirstGradientStop(outline.GetFirstChild<A.GradientFill>());

        if (color is null)
            return (null, null);

        // 12700 EMU (one point) is used when the outline has no width. Thickness is in units where
        // the slide height is 1080, e.g. 12700 EMU on a 6858000-EMU-high slide gives 12700 /
        // 6858000 × 1080 = 2.
        var widthEmu = outline.Width?.Value ?? 12700;
        var thickness = widthEmu / slideHeightEmu * 1080d;
        return (color, thickness);
    }

    private static double ResolveOpacity(A.Blip? blip)
    {
        var amount = blip?.GetFirstChild<A.AlphaModulationFixed>()?.Amount?.Value;
        // amt is in thousandths of a percent, so 100000 is fully opaque: 50000 gives 0.5, and a
        // missing value gives 1.
        return (amount ?? 100000) / 100000d;
    }

    /// <summary>
    /// Returns the first gradient stop whose alpha is greater than zero,
    /// so fill-to-transparent gradients resolve to their visible color.
    /// </summary>
    private string? ResolveFirstGradientStop(A.GradientFill? gradientFill)
    {
        var stops = gradientFill?.GradientStopList?.Elements<A.GradientStop>();
        if (stops is null)
            return null;

        foreach (var stop in stops)
        {
            // Only the first alpha anywhere inside the stop counts, and a stop without one is
            // treated as opaque. The stop element itself is handed to the color resolver.
            var alpha = stop.Descendants<A.Alpha>().FirstOrDefault()?.Val?.Value;
            if ((alpha ?? 100000) > 0)
                return colorResolver.ResolveSolidFill(stop);
        }

        // Null when there are no stops or every stop has alpha 0.
        return null;
    }

    #endregion

    #region Geometry helpers

    private (double X, double Y, double Width, double Height, double Rotation)? ResolveGeometry(
        A.Transform2D? xfrm, EmuTransform transform)
    {
        if (xfrm?.Offset is null || xfrm.Extents is null)
            return null;

        // Apply maps the shape's offset and extents through the accumulated group transform into
        // slide EMUs.
        var (emuX, emuY, emuW, emuH) = transform.Apply(
            xfrm.Offset.X!.Value, xfrm.Offset.Y!.Value, xfrm.Extents.Cx!.Value, xfrm.Extents.Cy!.Value);

        // Rotation is in 60000ths of a degree, so 5400000 becomes 90. Position and size become
        // slide fractions, e.g. x 914400 on a 9144000-wide slide gives 0.1.
        var rotation = (xfrm.Rotation?.Value ?? 0) / 60000d;
        return (emuX / slideWidthEmu, emuY / slideHeightEmu,
            emuW / slideWidthEmu, emuH / slideHeightEmu, rotation);
    }

    private SlideElement NewElement(Guid slideId, ElementKind kind,
        (double X, double Y, double Width, double Height, double Rotation) geometry,
        Action<SlideElement> configure)
    {
        // Every call's result is added to the list by its caller, so ZIndex values follow creation
        // order without gaps.
        var element = new SlideElement
        {
            SlideId = slideId,
            Kind = kind,
            X = geometry.X,
            Y = geometry.Y,
            Width = geometry.Width,
            Height = geometry.Height,
            Rotation = geometry.Rotation,
            ZIndex = _zIndex++
        };
        // configure runs after the common fields are set and fills in the kind-specific ones.
        configure(element);
        return element;
    }

    private static bool IsRectanglePreset(A.ShapeTypeValues preset)
        => preset == A.ShapeTypeValues.Rectangle || preset == A.ShapeTypeValues.RoundRectangle;

    private static bool IsLinePreset(A.ShapeTypeValues preset)
    {
        // Connectors are recognised by name, so any preset whose name contains Connector in any
        // letter case counts as a line.
        var name = preset.ToString() ?? string.Empty;
        return preset == A.ShapeTypeValues.Line
            || name.Contains("Connector", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasArrowhead(P.ShapeProperties? shapeProperties)
    {
        var outline = shapeProperties?.GetFirstChild<A.Outline>();
        var headEnd = outline?.GetFirstChild<A.HeadEnd>()?.Type?.Value;
        var tailEnd = outline?.GetFirstChild<A.TailEnd>()?.Type?.Value;
        // An end of any type other than none on either end of the outline makes the element an
        // arrow line.
        return IsArrowEnd(headEnd) || IsArrowEnd(tailEnd);
    }

    private static bool IsArrowEnd(A.LineEndValues? end)
        => end is not null && end != A.LineEndValues.None;

    private static string DescribeFrame(GraphicFrame frame)
    {
        // The graphic data URI is matched by substring in this order; anything unmatched is
        // reported as an embedded object.
        var uri = frame.Graphic?.GraphicData?.Uri?.Value ?? string.Empty;
        if (uri.Contains("table", StringComparison.OrdinalIgnoreCase))
            return "table";
        if (uri.Contains("chart", StringComparison.OrdinalIgnoreCase))
            return "chart";
        if (uri.Contains("diagram", StringComparison.OrdinalIgnoreCase))
            return "SmartArt diagram";
        return "embedded object";
    }

    #endregion
}
