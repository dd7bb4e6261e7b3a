/*
 * Checks PdfExportService.Export: each PNG byte array becomes one PDF page, and an empty list
 * throws without creating an output file. Test images are built with ImageSharp and the pages are
 * read back with PdfSharpCore.
 */
using App.Export;
using PdfSharpCore.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace App.Tests;

public sealed class PdfExportServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] Png(byte red)
    {
        using var image = new Image<Rgba32>(64, 36, new Rgba32(red, 0, 0));
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    [Fact]
    public void EachPngBecomesOnePageOfThePdf()
    {
        var output = Path.Combine(_dir, "slides.pdf");
        PdfExportService.Export(new[] { Png(255), Png(0) }, output);
        using var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal(2, pdf.PageCount);
        // A 64 by 36 pixel image gives a first page 960 points wide, and no ".tmp" file is left
        // beside the output.
        Assert.Equal(960, pdf.Pages[0].Width.Point);
        Assert.False(File.Exists(output + ".tmp"));
    }

    [Fact]
    public void AnEmptyPageListIsRefused()
    {
        var output = Path.Combine(_dir, "none.pdf");
        Assert.Throws<ArgumentException>(() => PdfExportService.Export(Array.Empty<byte[]>(), output));
        // The empty list is refused before anything is written, so the output path stays absent.
        Assert.False(File.Exists(output));
    }
}
