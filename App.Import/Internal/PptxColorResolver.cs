using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using ColorMap = DocumentFormat.OpenXml.Presentation.ColorMap;

namespace App.Import.Internal;

// Resolves an OpenXML fill container (or a bare `<a:schemeClr>` such as a shape `<p:style>`'s
// `<a:fillRef>`) to an absolute "#RRGGBB" string. Direct `<a:srgbClr>` wins; otherwise a
// `<a:schemeClr>` is mapped through the slide master's clrMap into the theme's clrScheme.
internal class PptxColorResolver
{
    /// <summary>
    /// Returned whenever a colour cannot be resolved from the theme, so callers get a hex string
    /// rather than null.
    /// </summary>
    private const string FallbackHex = "#1F2937";

    private readonly ColorMap? _colorMap;
    /// <summary>
    /// Only theme slots given as direct srgbClr are stored; a slot written another way falls back
    /// to FallbackHex.
    /// </summary>
    private readonly Dictionary<SchemeColorValues, string> _themeSlots = new();

    public PptxColorResolver(ColorScheme? colorScheme, ColorMap? colorMap)
    {
        _colorMap = colorMap;

        if (colorScheme is null) return;

        MapSlot(SchemeColorValues.Dark1, colorScheme.Dark1Color);
        MapSlot(SchemeColorValues.Light1, colorScheme.Light1Color);
        MapSlot(SchemeColorValues.Dark2, colorScheme.Dark2Color);
        MapSlot(SchemeColorValues.Light2, colorScheme.Light2Color);
        MapSlot(SchemeColorValues.Accent1, colorScheme.Accent1Color);
        MapSlot(SchemeColorValues.Accent2, colorScheme.Accent2Color);
        MapSlot(SchemeColorValues.Accent3, colorScheme.Accent3Color);
        MapSlot(SchemeColorValues.Accent4, colorScheme.Accent4Color);
        MapSlot(SchemeColorValues.Accent5, colorScheme.Accent5Color);
        MapSlot(SchemeColorValues.Accent6, colorScheme.Accent6Color);
        MapSlot(SchemeColorValues.Hyperlink, colorScheme.Hyperlink);
        MapSlot(SchemeColorValues.FollowedHyperlink, colorScheme.FollowedHyperlinkColor);
    }

    private void MapSlot(SchemeColorValues slot, Color2Type? color)
    {
        var hex = ExtractDirectHex(color);
        if (hex is not null) _themeSlots[slot] = hex;
    }

    // `fill` is any fill-bearing element: SolidFill/GradientStop/Background/BackgroundStyleReference,
    // whether nested (direct srgbClr or a schemeClr child) or a bare SchemeColor (as inside a
    // shape style's fillRef). Returns null only when `fill` itself is null.
    public string? ResolveSolidFill(OpenXmlElement? fill)
    {
        if (fill is null) return null;

        var direct = ExtractDirectHex(fill);
        // The Replace guards against a value that already carries a leading '#', which would
        // otherwise become "##".
        if (direct is not null) return $"#{direct}".Replace("##", "#");

        // `GetFirstChild<SchemeColor>` only matches a direct `<a:schemeClr>` child.
        var schemeValue = fill.GetFirstChild<SchemeColor>()?.Val?.Value;

        // A fill with neither srgbClr nor schemeClr child still yields FallbackHex, not null.
        return schemeValue is { } scheme ? ResolveSchemeSlot(scheme) : FallbackHex;
    }

    private string? ResolveSchemeSlot(SchemeColorValues value)
    {
        var mappedSlot = MapThroughColorMap(value);

        // Stored slot values have no '#', so it is added here.
        return _themeSlots.TryGetValue(mappedSlot, out var hex) ? $"#{hex}" : FallbackHex;
    }

    // clrMap swaps the text/background roles so e.g. 'text1' can actually point at the
    // theme's light1. Only the four text/background slots are remapped; the six accents and both
    // hyperlink slots always resolve directly to the theme's ColorScheme.
    private SchemeColorValues MapThroughColorMap(SchemeColorValues value)
    {
        if (_colorMap is null) return value;

        if (value == SchemeColorValues.Background1) return ResolveMapped(_colorMap.Background1);
        if (value == SchemeColorValues.Text1) return ResolveMapped(_colorMap.Text1);
        if (value == SchemeColorValues.Background2) return ResolveMapped(_colorMap.Background2);
        if (value == SchemeColorValues.Text2) return ResolveMapped(_colorMap.Text2);
        return value;
    }

    private static SchemeColorValues ResolveMapped(EnumValue<ColorSchemeIndexValues>? mapped)
    {
        var index = mapped?.Value;
        // A missing or unrecognised clrMap entry falls back to dark1.
        if (index is null) return SchemeColorValues.Dark1;

        if (index == ColorSchemeIndexValues.Dark1) return SchemeColorValues.Dark1;
        if (index == ColorSchemeIndexValues.Light1) return SchemeColorValues.Light1;
        if (index == ColorSchemeIndexValues.Dark2) return SchemeColorValues.Dark2;
        if (index == ColorSchemeIndexValues.Light2) return SchemeColorValues.Light2;
        return SchemeColorValues.Dark1;
    }

    /// <summary>
    /// Only a direct srgbClr child is read; nested or other colour models are not.
    /// </summary>
    private static string? ExtractDirectHex(OpenXmlElement? fillContainer) =>
        fillContainer?.GetFirstChild<RgbColorModelHex>()?.Val?.Value;
}
