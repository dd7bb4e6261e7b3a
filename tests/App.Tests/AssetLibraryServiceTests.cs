/*
 * Exercises the asset library against its real manifest in app data: importing and renaming files,
 * exporting a subject to an archive and importing it back, and leaving an unreadable manifest
 * untouched. The constructor creates a uniquely named subject with one topic and a temp folder
 * holding a one-byte photo.png. Dispose deletes both.
 */
using System.IO.Compression;
using App.Core.Models;
using App.Core.Services;

namespace App.Tests;

[Collection("GlobalState")]
public sealed class AssetLibraryServiceTests : IDisposable
{
    private readonly AssetLibraryService _library = new();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly AssetSubject _subject;
    private readonly AssetTopic _topic;

    public AssetLibraryServiceTests()
    {
        // The GUID suffix makes this name differ from every subject already in the shared library.
        _subject = _library.AddSubject("Science " + Guid.NewGuid().ToString("N"));
        _topic = _library.AddTopic(_subject.Id, "Optics");
        File.WriteAllBytes(Path.Combine(_dir, "photo.png"), new byte[] { 7 });
    }

    public void Dispose()
    {
        _library.DeleteSubject(_subject.Id);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void ImportKeepsBothCopiesAndRenameKeepsTheExtension()
    {
        var source = Path.Combine(_dir, "photo.png");
        Assert.Equal("photo.png", _library.ImportFile(_subject.Id, _topic.Id, source, out _)!.FileName);
        var second = _library.ImportFile(_subject.Id, _topic.Id, source, out var error)!;
        // A second import of the same source keeps the first file and stores the new one as "photo
        // (2).png", with no error.
        Assert.Equal(("photo (2).png", AssetKind.Image, null), (second.FileName, second.Kind, error));

        var renamed = _library.RenameItem(_subject.Id, _topic.Id, second.FileName, "lens.gif", out _)!;
        // The requested extension is not applied: the file keeps ".png", so "lens.gif" becomes
        // "lens.gif.png" and is still an image.
        Assert.Equal(("lens.gif.png", AssetKind.Image), (renamed.FileName, renamed.Kind));
        Assert.Equal(new[] { "lens.gif.png", "photo.png" }, _library.GetItems(_subject.Id, _topic.Id).Select(i => i.FileName).Order());
        Assert.Equal("Optics", _library.Load().Subjects.Single(s => s.Id == _subject.Id).Topics.Single().Name);

        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "x");
        // A .txt file is refused: null comes back and the error out value is set.
        Assert.Null(_library.ImportFile(_subject.Id, _topic.Id, Path.Combine(_dir, "notes.txt"), out error));
        Assert.NotNull(error);
    }

    [Fact]
    public void ExportedSubjectImportsBackIntoTheSameNamedSubjectAndTopic()
    {
        _library.ImportFile(_subject.Id, _topic.Id, Path.Combine(_dir, "photo.png"), out _);
        var archive = Path.Combine(_dir, "science.ntassets");
        _library.ExportSubject(_subject.Id, archive);
        _library.DeleteItem(_subject.Id, _topic.Id, "photo.png");
        var subjectCount = _library.Load().Subjects.Count;

        var merged = _library.ImportSubjectFromZip(archive);
        // The archive merges into the existing subject with the same Id rather than adding a new
        // one, so the subject count stays the same and the deleted photo comes back.
        Assert.Equal(_subject.Id, merged.Id);
        Assert.Equal(subjectCount, _library.Load().Subjects.Count);
        Assert.Equal(_topic.Id, Assert.Single(merged.Topics).Id);
        Assert.Equal("photo.png", Assert.Single(_library.GetItems(_subject.Id, _topic.Id)).FileName);

        var empty = Path.Combine(_dir, "empty.ntassets");
        ZipFile.Open(empty, ZipArchiveMode.Create).Dispose();
        // An archive with no entries at all throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _library.ImportSubjectFromZip(empty));
    }

    [Fact]
    public void AnUnreadableManifestIsNotSavedOverByAnAdd()
    {
        var manifestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NTClass", "Assets", "manifest.json");
        var manifest = File.ReadAllText(manifestPath);
        File.WriteAllText(manifestPath, "{ not json");
        try
        {
            _library.AddSubject("History");
            Assert.Equal("{ not json", File.ReadAllText(manifestPath));
        }
        finally
        {
            File.WriteAllText(manifestPath, manifest);
        }
    }
}
