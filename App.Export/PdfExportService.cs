using System;
using System.Collections.Generic;
using System.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace App.Export;

public static class PdfExportService
{
    /// <summary>
    /// 960 by 540 points is a 16:9 page, and each PNG is stretched to fill it whatever its own
    /// aspect ratio.
    /// </summary>
    private const double PageWidthPt  = 960;
    private const double PageHeightPt = 540;

    public static void Export(IReadOnlyList<byte[]> slidePagesPng, string outputPath)
    {
        // An empty list throws here, before any file is written.
        if (slidePagesPng.Count == 0)
            throw new ArgumentException("Nothing to export - slidePagesPng is empty.", nameof(slidePagesPng));

        using var doc = new PdfDocument();
        foreach (var pngBytes in slidePagesPng)
        {
            var page = doc.AddPage();
            page.Width  = XUnit.FromPoint(PageWidthPt);
            page.Height = XUnit.FromPoint(PageHeightPt);
            using var gfx   = XGraphics.FromPdfPage(page);
            // The factory builds a new stream over the same bytes each time it is called.
            using var image = XImage.FromStream(() => new MemoryStream(pngBytes));
            gfx.DrawImage(image, 0, 0, PageWidthPt, PageHeightPt);
        }
        // Saving to a sibling ".tmp" file and then moving it means outputPath is replaced only
        // after the whole document has been written.
        var tmp = outputPath + ".tmp";
        doc.Save(tmp);
        File.Move(tmp, outputPath, overwrite: true);
    }
}
