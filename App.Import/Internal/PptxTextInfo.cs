using App.Core.Models;

namespace App.Import.Internal;

/// <summary>
/// a:t からフォント情報・段落情報を抽出した結果。
/// </summary>
internal record PptxTextInfo(
    string Text,
    double FontSize,
    bool Bold,
    string Color,
    string FontFamily,
    double? LineSpacing,
    TextAlignKind? TextAlign,
    TextAnchorKind? TextAnchor
);
