using App.Import;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace App.Tests;

public sealed class PptxRuleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private PptxImportResult Import(Action<PresentationPart>? more, params Func<SlidePart, P.Slide>[] slides) =>
        new PptxImporter().Import(PptxFile.Write(_dir, more, slides), Path.Combine(_dir, "media"));

    [Fact]
    public void SchemeColourIsReadThroughTheMastersColourMap()
    {
        // bg1 is mapped to dk1, whose theme value is 112233.
        var result = Import(null, _ => PptxFile.Slide(new A.SolidFill(
            new A.SchemeColor { Val = A.SchemeColorValues.Background1 })));

        Assert.Equal("#112233", result.Deck.Slides[0].BackgroundColor);
    }

    [Fact]
    public void GroupChildIsPlacedThroughTheGroupTransform()
    {
        // The group maps its 1,000,000-wide child space from (500,000, 500,000) onto 2,000,000 EMU
        // at (1,000,000, 1,000,000): scale 2, child origin at slide (0, 0).
        var group = new P.GroupShape(new P.GroupShapeProperties(new A.TransformGroup(
                new A.Offset { X = 1_000_000, Y = 1_000_000 }, new A.Extents { Cx = 2_000_000, Cy = 2_000_000 },
                new A.ChildOffset { X = 500_000, Y = 500_000 }, new A.ChildExtents { Cx = 1_000_000, Cy = 1_000_000 })),
            PptxFile.Rect(1_000_000, 500_000, 500_000, 250_000, "00FF00"));

        var element = Import(null, _ => PptxFile.Slide(new A.NoFill(), group)).Deck.Slides[0].Elements.Single();

        Assert.Equal((0.2, 0.2, 0.1, 0.1), (element.X, element.Y, element.Width, element.Height));
    }

    [Fact]
    public void EmbeddedFontsEotIsUnwrappedRawBlobAndUnknownIdAreLeftOut()
    {
        var sfnt = new byte[] { 0, 1, 0, 0, 0, 4, 0x80, 0, 3, 0, 0x70 };
        // Fixed header up to 0x50 (version 1.0 at 0x08, magic 0x504C at 0x22), four empty name
        // records of 4 bytes each, then the font.
        var eot = new byte[0x50 + 16].Concat(sfnt).ToArray();
        BitConverter.GetBytes(0x00010000u).CopyTo(eot, 0x08);
        BitConverter.GetBytes((ushort)0x504C).CopyTo(eot, 0x22);
        var raw = new byte[120];
        sfnt.CopyTo(raw, 0);

        var result = Import(pres =>
        {
            P.EmbeddedFont Font(string name, string id) =>
                new(new P.Font { Typeface = name }, new P.RegularFont { Id = id });
            string Part(byte[] data)
            {
                var part = pres.AddFontPart(FontPartType.FontData);
                part.FeedData(new MemoryStream(data));
                return pres.GetIdOfPart(part);
            }
            pres.Presentation.Append(new P.EmbeddedFontList(
                Font("Chalk", Part(eot)), Font("Raw", Part(raw)), Font("Gone", "rIdMissing")));
        }, _ => PptxFile.Slide(new A.NoFill()));

        Assert.Single(result.Deck.Slides);
        Assert.Equal("Chalk", Assert.Single(result.EmbeddedFonts).Key);
        Assert.Equal(sfnt, File.ReadAllBytes(result.EmbeddedFonts["Chalk"]));
    }
}
