/*
 * Turns a PowerPoint text body into a PptxTextInfo made of the flattened text plus styling from
 * the first styled run and the first paragraph. Extract joins the paragraphs produced by
 * FlattenParagraph. It scales the font size by the group and AutoFit factors, then converts points
 * into units of a 1080-high slide, using the slide height given at construction. The private
 * helpers resolve line spacing, horizontal alignment and vertical anchor, and each returns null
 * when its source value is absent.
 */
using App.Core.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

namespace App.Import.Internal;

/// <summary>
/// TextBody から段落テキスト、フォントサイズ、色、フォント名、行間、
/// テキスト配置（左寄せ/中央/右寄せ）、テキスト配置（上/中央/下）を抽出する。
/// </summary>
internal class PptxTextExtractor
{
  private const double DefaultFontSizePt = 18.0;

  private readonly PptxColorResolver _colorResolver;
  /// <summary>
  /// Slide height in EMU is the divisor in every point conversion, so a zero value would make the
  /// converted sizes infinite or NaN.
  /// </summary>
  private readonly double _slideHeightEmu;

  public PptxTextExtractor(PptxColorResolver colorResolver, double slideHeightEmu)
  {
    _colorResolver = colorResolver;
    _slideHeightEmu = slideHeightEmu;
  }

  public PptxTextInfo? Extract(DocumentFormat.OpenXml.Presentation.TextBody? textBody, double groupScale = 1.0)
  {
    if (textBody == null) return null;

    var paragraphs = textBody.Elements<Paragraph>().ToList();
    // Paragraphs are joined with newlines, and whitespace-only text returns null before any
    // styling is read.
    var text = string.Join(Environment.NewLine, paragraphs.Select(FlattenParagraph));
    if (string.IsNullOrWhiteSpace(text)) return null;

    // Styling comes from the first run anywhere that has RunProperties; differing styles in later
    // runs are ignored.
    var firstRunProps = paragraphs
      .SelectMany(p => p.Elements<Run>())
      .Select(r => r.RunProperties)
      .FirstOrDefault(rp => rp != null);

    // The size is stored in hundredths of a point, so 2400 becomes 24 pt before groupScale; a
    // missing size falls back to 18 pt.
    var fontSize = (firstRunProps?.FontSize?.Value / 100.0 ?? DefaultFontSizePt) * groupScale;
    var bold = firstRunProps?.Bold?.Value ?? false;
    var color = _colorResolver.ResolveSolidFill(firstRunProps?.GetFirstChild<SolidFill>()) ?? "#1F2937";
    var fontFamily = firstRunProps?.GetFirstChild<LatinFont>()?.Typeface?.Value;
    
    // ファイル独自：AutoFit による FontScale（縮小率）
    var fontScale = textBody.BodyProperties?.GetFirstChild<NormalAutoFit>()?.FontScale?.Value ?? 100000;
    // FontScale is in thousandths of a percent, so 62500 shrinks 24 pt to 15 pt; without
    // NormalAutoFit the factor stays 1.
    fontSize *= fontScale / 100000.0;

    // Points become EMU (12700 per pt), a fraction of slide height, then times 1080: 24 pt on a
    // 6858000 EMU slide gives 304800 / 6858000 × 1080 = 48.
    var fontSizeCrs = fontSize * 12700.0 / _slideHeightEmu * 1080.0;

    // Only the first paragraph supplies spacing and alignment.
    var lineSpacingPt = ResolveLineSpacingPt(
      paragraphs.FirstOrDefault()?.ParagraphProperties, fontSize, groupScale, fontScale);
    var lineSpacing = lineSpacingPt.HasValue
      ? (double?)(lineSpacingPt.Value * 12700.0 / _slideHeightEmu * 1080.0)
      : null;

    TextAlignKind? textAlign = ResolveTextAlign(paragraphs.FirstOrDefault()?.ParagraphProperties?.Alignment);
    TextAnchorKind? textAnchor = ResolveTextAnchor(textBody.BodyProperties?.Anchor);

    return new PptxTextInfo(text, fontSizeCrs, bold, color, fontFamily, lineSpacing, textAlign, textAnchor);
  }

  /// <summary>
  /// OOXML の Alignment (左寄せ/中央/両端揃え/右寄せ) を CRS の TextAlignKind に変換する。
  /// </summary>
  private static TextAlignKind? ResolveTextAlign(EnumValue<TextAlignmentTypeValues>? alignment)
  {
    // Values outside the four mapped ones yield null just like an unset attribute.
    if (alignment == null || !alignment.HasValue) return null;

    return alignment.Value switch
    {
      var v when v == TextAlignmentTypeValues.Center => TextAlignKind.Center,
      var v when v == TextAlignmentTypeValues.Right => TextAlignKind.Right,
      var v when v == TextAlignmentTypeValues.Justified => TextAlignKind.Justify,
      var v when v == TextAlignmentTypeValues.Left => TextAlignKind.Left,
      _ => null
    };
  }

  /// <summary>
  /// OOXML の TextAnchoringTypeValues (上/中央/下) を TextAnchorKind に変換する。
  /// </summary>
  private static TextAnchorKind? ResolveTextAnchor(EnumValue<TextAnchoringTypeValues>? anchor)
  {
    // Only top, center and bottom map; any other anchor yields null.
    if (anchor == null || !anchor.HasValue) return null;

    return anchor.Value switch
    {
      var v when v == TextAnchoringTypeValues.Center => TextAnchorKind.Center,
      var v when v == TextAnchoringTypeValues.Bottom => TextAnchorKind.Bottom,
      var v when v == TextAnchoringTypeValues.Top => TextAnchorKind.Top,
      _ => null
    };
  }

  /// <summary>
  /// OOXML の行間（絶対値＝SpacingPoints、比率＝SpacingPercent）を pt に解決する。
  /// ファイル独自：比率（SpacingPercent）は「行高 = 1.2 ×フォントサイズ（ポイント）×行間比率」として近似する
  /// （標準的な行頭間隔 1 倍≒行高 1.2 倍を仮定）。
  /// </summary>
  private static double? ResolveLineSpacingPt(
    ParagraphProperties? paragraphProperties, double fontSizePt, double groupScale, int fontScale)
  {
    var lineSpacing = paragraphProperties?.GetFirstChild<LineSpacing>();

    // An absolute value takes priority over a percentage, and it is in hundredths of a point. It
    // gets the group and AutoFit factors that the font size already carries.
    var spacingPoints = lineSpacing?.GetFirstChild<SpacingPoints>()?.Val?.Value;
    if (spacingPoints.HasValue)
    {
      return (spacingPoints.Value / 100.0) * groupScale * (fontScale / 100000.0);
    }

    var spacingPercent = lineSpacing?.GetFirstChild<SpacingPercent>()?.Val?.Value;
    if (spacingPercent.HasValue)
    {
      // fontSizePt already includes group and AutoFit scaling, so no extra factor is applied: 20
      // pt at 100000 (100%) gives 24 pt.
      return fontSizePt * (spacingPercent.Value / 100000.0) * 1.2;
    }

    return null;
  }

  /// <summary>
  /// Other children, such as paragraph properties, add no text, and child order is kept.
  /// </summary>
  private static string FlattenParagraph(Paragraph paragraph)
  {
    // A field (slide number, date) keeps its shown text like a run; a line break starts a new line.
    return string.Concat(paragraph.ChildElements.Select(e => e switch
    {
      Run r => r.Text?.Text ?? string.Empty,
      Field f => f.Text?.Text ?? string.Empty,
      Break => Environment.NewLine,
      _ => string.Empty
    }));
  }
}
