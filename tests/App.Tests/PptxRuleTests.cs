using System.Globalization;
using System.Text.RegularExpressions;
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

    [Fact]
    public void LineBreakAndFieldTextStayInTheParagraphText()
    {
        var shape = new P.Shape(new P.ShapeProperties(PptxFile.Xfrm(0, 0, 1_000_000, 1_000_000)),
            new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text("Slide")), new A.Break(),
                new A.Field(new A.Text("3")) { Id = "{5C1A2B3D-0000-4000-8000-000000000001}", Type = "slidenum" })));

        var element = Import(null, _ => PptxFile.Slide(new A.NoFill(), shape)).Deck.Slides[0].Elements.Single();

        Assert.Equal("Slide" + Environment.NewLine + "3", element.Text);
    }

    [Fact]
    public void CustomGeometryArcAndQuadraticCurveContinueFromTheirEndPoints()
    {
        // A 100 x 100 path: from (0, 50) a half circle of radius 50 over the top to (100, 50), then a
        // quadratic curve with control point (50, 100) back to (0, 50).
        var path = new A.Path(new A.MoveTo(new A.Point { X = "0", Y = "50" }),
            new A.ArcTo { WidthRadius = "50", HeightRadius = "50", StartAngle = "10800000", SwingAngle = "10800000" },
            new A.QuadraticBezierCurveTo(new A.Point { X = "50", Y = "100" }, new A.Point { X = "0", Y = "50" }),
            new A.CloseShapePath()) { Width = 100, Height = 100 };
        var shape = new P.Shape(new P.ShapeProperties(PptxFile.Xfrm(0, 0, 1_000_000, 1_000_000),
            new A.CustomGeometry(new A.PathList(path)), new A.SolidFill(PptxFile.Rgb("00FF00"))));

        var data = Import(null, _ => PptxFile.Slide(new A.NoFill(), shape)).Deck.Slides[0].Elements.Single().PathData!;

        // The arc is drawn in two halves (over the top at (50, 0)); radii, rotation and the flags
        // (small arc, clockwise) come before each end point.
        Assert.Equal("MAAQZ", Regex.Replace(data, "[^MLCQAZ]", ""));
        Assert.Equal(new[] { 0, 0.5, 0.5, 0.5, 0, 0, 1, 0.5, 0, 0.5, 0.5, 0, 0, 1, 1, 0.5, 0.5, 1, 0, 0.5 },
            Regex.Matches(data, @"-?[\d.]+(E-?\d+)?").Select(m => Math.Round(double.Parse(m.Value, CultureInfo.InvariantCulture), 6)));
    }
}
