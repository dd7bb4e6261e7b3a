/*
 * Round-trips decks through DeckFileService.Save and Load, and checks the archive summary and font
 * handling. SaveSample writes a deck whose two slides are listed out of order, with an image
 * backed by a file in the media root and a session with one ended and one open part. Each test
 * then reloads the file, peeks at it, or edits its zip entries. Dispose resets the static media
 * root and font map, then removes the temp folder and the extraction folder named by the deck Id
 * under the temp path. Because of these statics, the class runs in GlobalState.
 */
using System.IO.Compression;
using System.Text;
using App.Core.Models;
using App.Core.Services;

namespace App.Tests;

[Collection("GlobalState")]
public sealed class DeckFileServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private Guid _deckId;

    public void Dispose()
    {
        WorkingMediaLocator.CurrentMediaRoot = null;
        WorkingFontLocator.EmbeddedFontPaths = new Dictionary<string, string>();
        Directory.Delete(_dir, true);
        var openFolder = Path.Combine(Path.GetTempPath(), "NTClass", "Open", _deckId.ToString("N"));
        if (Directory.Exists(openFolder)) Directory.Delete(openFolder, true);
    }

    /// <summary>Two slides listed out of order, a picture in the media root, one ended and one open part.</summary>
    private (Deck Deck, string Path) SaveSample()
    {
        File.WriteAllBytes(Path.Combine(_dir, "pic.png"), new byte[] { 1, 2, 3 });
        // The element path "media/pic.png" refers to pic.png in this static root, and the
        // round-trip test later reads the same bytes from the loaded media folder.
        WorkingMediaLocator.CurrentMediaRoot = _dir;
        var deck = new Deck { Title = "Waves" };
        _deckId = deck.Id;
        var first = new Slide { DeckId = deck.Id, Order = 0 };
        var second = new Slide { DeckId = deck.Id, Order = 1 };
        first.Elements.Add(new SlideElement { SlideId = first.Id, Kind = ElementKind.Image, ImagePath = "media/pic.png", X = 0.25 });
        second.Elements.Add(new SlideElement { SlideId = second.Id, Kind = ElementKind.Text, Text = "Hi" });
        second.Annotations.Add(new AnnotationStroke { SlideId = second.Id, Points = { new(0.1, 0.2, 0.5f), new(0.3, 0.4, 1f) } });
        deck.Slides.AddRange(new[] { second, first });
        deck.Sessions.Add(new ClassSession { Parts = { new() { PartNumber = 1, EndedUtc = DateTime.UtcNow }, new() { PartNumber = 2, LastSlideIndex = 7 } } });
        var path = Path.Combine(_dir, "waves.ntclass");
        DeckFileService.Save(deck, path);
        return (deck, path);
    }

    [Fact]
    public void SaveThenLoadKeepsSlidesElementsStrokesSessionsAndMedia()
    {
        var (deck, path) = SaveSample();
        var result = DeckFileService.Load(path);
        var loaded = result.Deck;

        Assert.Equal((deck.Id, "Waves"), (loaded.Id, loaded.Title));
        // The slides were added second-then-first, and Load returns them by Order, so loaded slide
        // 0 is deck.Slides[1].
        Assert.Equal(new[] { deck.Slides[1].Id, deck.Slides[0].Id }, loaded.Slides.Select(s => s.Id));
        Assert.Equal("media/pic.png", Assert.Single(loaded.Slides[0].Elements).ImagePath);
        Assert.Equal("Hi", Assert.Single(loaded.Slides[1].Elements).Text);
        Assert.Empty(loaded.Slides[0].Annotations);
        Assert.Equal(deck.Slides[0].Annotations[0].Points, Assert.Single(loaded.Slides[1].Annotations).Points);
        Assert.Equal(new[] { 1, 2 }, loaded.Sessions.Single().Parts.Select(p => p.PartNumber));
        Assert.Null(loaded.Sessions[0].Parts[1].EndedUtc);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(result.MediaFolder, "pic.png")));
    }

    [Fact]
    public void PeekSummaryReportsTheOpenPartWithAClampedSlideIndexAndNothingOnceItEnded()
    {
        var (deck, path) = SaveSample();
        Assert.Equal(deck.Id, DeckFileService.TryReadDeckId(path));
        var summary = DeckFileService.PeekSummary(path)!;
        // The open part's LastSlideIndex of 7 is clamped to 1, the last index of the 2 slides, and
        // its part number 2 is reported.
        Assert.Equal((deck.Id, true, 2, 1, 2),
            (summary.DeckId, summary.HasResumableSession, summary.SlideCount, summary.LastSlideIndex, summary.PartNumber));

        deck.Sessions[0].Parts[1].EndedUtc = DateTime.UtcNow;
        DeckFileService.Save(deck, path);
        summary = DeckFileService.PeekSummary(path)!;
        // Once every part has ended nothing is resumable, and both the index and the part number
        // report 0.
        Assert.Equal((false, 0, 0), (summary.HasResumableSession, summary.LastSlideIndex, summary.PartNumber));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NotADeckGivesNoSummaryAndNoId(bool zipWithoutManifest)
    {
        var path = Path.Combine(_dir, "bad.ntclass");
        // One case is a valid zip with no entries, the other is plain text that is not a zip at
        // all, and each gives null for both calls.
        if (zipWithoutManifest) ZipFile.Open(path, ZipArchiveMode.Create).Dispose();
        else File.WriteAllText(path, "not a zip");
        Assert.Null(DeckFileService.PeekSummary(path));
        Assert.Null(DeckFileService.TryReadDeckId(path));
    }

    [Fact]
    public void DeclaredFontsAreExtractedButNoEntryLeavesTheMediaFolder()
    {
        var (_, path) = SaveSample();
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            zip.GetEntry("fonts.json")!.Delete();
            // The rewritten fonts.json maps Face to a proper entry and Evil to a path that climbs
            // out with "..". A "media/.." entry is added as well.
            foreach (var (name, text) in new[] { ("fonts.json", "{\"Face\":\"fonts/1/font.ttf\",\"Evil\":\"fonts/../../evil.ttf\"}"),
                ("fonts/1/font.ttf", "ttf"), ("fonts/../../evil.ttf", "x"), ("media/..", "x") })
                using (var stream = zip.CreateEntry(name).Open()) stream.Write(Encoding.UTF8.GetBytes(text));
        }

        var result = DeckFileService.Load(path);
        // Only Face is extracted. The climbing entries write nothing outside the media folder,
        // while the genuine media is still extracted.
        var font = Assert.Single(result.EmbeddedFonts!);
        Assert.Equal(("Face", "ttf"), (font.Key, File.ReadAllText(font.Value)));
        Assert.False(File.Exists(Path.Combine(result.MediaFolder, "..", "evil.ttf")));
        Assert.True(File.Exists(Path.Combine(result.MediaFolder, "pic.png")));
    }

    [Fact]
    public void ReopeningAfterSavingAnotherFontGivesTheNewFontAtTheSameIndex()
    {
        var (deck, path) = SaveSample();
        // Each save embeds a single font. After the second save, Load must return Other's text
        // even though it takes the font index Face used before.
        foreach (var (name, text) in new[] { ("Face", "first"), ("Other", "second") })
        {
            var source = Path.Combine(_dir, name + ".ttf");
            File.WriteAllText(source, text);
            WorkingFontLocator.EmbeddedFontPaths = new Dictionary<string, string> { [name] = source };
            DeckFileService.Save(deck, path);
            var font = Assert.Single(DeckFileService.Load(path).EmbeddedFonts!);
            Assert.Equal((name, text), (font.Key, File.ReadAllText(font.Value)));
        }
    }
}
