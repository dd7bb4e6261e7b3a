/*
 * Keeps a media library on disk as subjects holding topics. Each subject and topic is a folder
 * under a root in the user's application data folder, and a JSON manifest records their names,
 * folder names and order. Every public operation first calls Load to read the manifest afresh and
 * works on that copy. Mutating operations change folders and then call Save to write the whole
 * manifest back, so the only state kept between calls is the unreadable flag that Load sets and
 * Save checks. Items are not listed in the manifest; they are whatever files a topic folder holds,
 * classified by extension. Subjects round-trip through zip files that hold subject.json plus files
 * grouped by topic folder name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using App.Core.Models;

namespace App.Core.Services;

public class AssetLibraryService : IAssetLibraryService
{
    private readonly string _rootFolder;
    private readonly string _manifestPath;
    // Set while the last Load could not read the manifest, so Save leaves that file as it is.
    private bool _manifestUnreadable;

    public AssetLibraryService()
    {
        _rootFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NTClass", "Assets");
        // CreateDirectory does nothing when the folder already exists, so every new instance can
        // run it.
        Directory.CreateDirectory(_rootFolder);
        _manifestPath = Path.Combine(_rootFolder, "manifest.json");
    }

    public AssetManifest Load()
    {
        // Cleared on every Load, so once the file reads again, saves go through again.
        _manifestUnreadable = false;
        // A missing manifest, as on a first run, is seeded with five subjects ordered 0 to 4 and
        // written out at once.
        if (!File.Exists(_manifestPath))
        {
            var seeded = new AssetManifest
            {
                Subjects = new List<AssetSubject>
                {
                    NewSeedSubject("Physics", 0),
                    NewSeedSubject("Chemistry", 1),
                    NewSeedSubject("Math", 2),
                    NewSeedSubject("Biology", 3),
                    NewSeedSubject("Geography", 4)
                }
            };
            // This Save is not skipped, because _manifestUnreadable was reset just above.
            Save(seeded);
            return seeded;
        }

        try
        {
            // An unreadable or corrupt manifest gives an empty manifest and is not rewritten, not
            // here nor by a mutating call that saves before the file reads again.
            return JsonSerializer.Deserialize<AssetManifest>(File.ReadAllText(_manifestPath)) ?? new AssetManifest();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _manifestUnreadable = true;
            return new AssetManifest();
        }
    }

    /// <summary>
    /// Write failures are swallowed, so callers carry on as if the save succeeded, and the folders
    /// on disk can get ahead of the manifest. Nothing is written over a manifest that the last Load
    /// could not read.
    /// </summary>
    private void Save(AssetManifest manifest)
    {
        if (_manifestUnreadable) return;
        try
        {
            // Indented output keeps the manifest readable by hand; the whole file is replaced on
            // every save.
            var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_manifestPath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Each seeded subject gets a fresh Guid suffix, so the same subject name yields a different
    /// folder on each installation.
    /// </summary>
    private static AssetSubject NewSeedSubject(string name, int order)
        => new() { Name = name, FolderName = SanitizedFolderName(name, Guid.NewGuid()), Order = order };

    /// <summary>
    /// Worked example: "Math/Science" has '/' replaced to give "Math_Science", then "_" and 32 hex
    /// digits are appended. The Guid suffix keeps folder names distinct even when two names clean
    /// to the same text.
    /// </summary>
    private static string SanitizedFolderName(string name, Guid id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trimming comes after replacement, so a name of only spaces ends up empty and becomes
        // "Untitled".
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = "Untitled";
        }
        if (safe.Length > 40)
        {
            // The cut comes after trimming, so a 40-character prefix can still end in a space.
            safe = safe[..40];
        }
        // The "N" format gives 32 hex digits without hyphens, so a result is at most 40 + 1 + 32 =
        // 73 characters.
        return $"{safe}_{id:N}";
    }

    /// <summary>
    /// FolderName is stored in the manifest rather than derived from Name, so renaming a subject or
    /// topic never moves its folder.
    /// </summary>
    private string SubjectFolder(AssetSubject subject) => Path.Combine(_rootFolder, subject.FolderName);

    private string TopicFolder(AssetSubject subject, AssetTopic topic) => Path.Combine(SubjectFolder(subject), topic.FolderName);

    /// <summary>
    /// Throws InvalidOperationException for an unknown id. The manifest in the tuple is the
    /// instance passed in, and callers discard it.
    /// </summary>
    private static (AssetSubject Subject, AssetManifest Manifest) FindSubject(AssetManifest manifest, Guid subjectId)
    {
        return (manifest.Subjects.FirstOrDefault(s => s.Id == subjectId)
                ?? throw new InvalidOperationException($"Subject {subjectId} not found."), manifest);
    }

    public AssetSubject AddSubject(string name)
    {
        var manifest = Load();
        var subject = new AssetSubject
        {
            Name = name,
            FolderName = SanitizedFolderName(name, Guid.NewGuid()),
            Order = manifest.Subjects.Count == 0 ? 0 : manifest.Subjects.Max(s => s.Order) + 1
        };
        Directory.CreateDirectory(SubjectFolder(subject));
        manifest.Subjects.Add(subject);
        Save(manifest);
        return subject;
    }

    public void RenameSubject(Guid subjectId, string newName)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        // Only the display name changes; the folder and its files stay where they are.
        subject.Name = newName;
        Save(manifest);
    }

    public void DeleteSubject(Guid subjectId)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        // A folder that cannot be deleted, such as one holding a file in use, does not stop the
        // subject from leaving the manifest, so its folder stays on disk unlisted.
        try
        {
            if (Directory.Exists(SubjectFolder(subject)))
            {
                Directory.Delete(SubjectFolder(subject), recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        manifest.Subjects.Remove(subject);
        Save(manifest);
    }

    public AssetTopic AddTopic(Guid subjectId, string name)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        var topic = new AssetTopic
        {
            Name = name,
            FolderName = SanitizedFolderName(name, Guid.NewGuid()),
            Order = subject.Topics.Count == 0 ? 0 : subject.Topics.Max(t => t.Order) + 1
        };
        Directory.CreateDirectory(TopicFolder(subject, topic));
        subject.Topics.Add(topic);
        Save(manifest);
        return topic;
    }

    public void RenameTopic(Guid subjectId, Guid topicId, string newName)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        var topic = subject.Topics.FirstOrDefault(t => t.Id == topicId)
            ?? throw new InvalidOperationException($"Topic {topicId} not found.");
        topic.Name = newName;
        Save(manifest);
    }

    public void DeleteTopic(Guid subjectId, Guid topicId)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        var topic = subject.Topics.FirstOrDefault(t => t.Id == topicId)
            ?? throw new InvalidOperationException($"Topic {topicId} not found.");
        try
        {
            if (Directory.Exists(TopicFolder(subject, topic)))
            {
                Directory.Delete(TopicFolder(subject, topic), recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // As with subjects, the topic is removed from the manifest even when its folder could not
        // be deleted.
        subject.Topics.Remove(topic);
        Save(manifest);
    }

    /// <summary>
    /// Items are read from the topic folder on every call, not from the manifest. Files with
    /// unsupported extensions are dropped, and the rest are sorted newest creation time first.
    /// </summary>
    public IReadOnlyList<AssetItem> GetItems(Guid subjectId, Guid topicId)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        var topic = subject.Topics.FirstOrDefault(t => t.Id == topicId)
            ?? throw new InvalidOperationException($"Topic {topicId} not found.");
        var folder = TopicFolder(subject, topic);
        if (!Directory.Exists(folder))
        {
            // A topic whose folder was removed from disk gives an empty list rather than an
            // exception.
            return Array.Empty<AssetItem>();
        }

        return Directory.GetFiles(folder)
            .Select(path =>
            {
                var kind = ClassifyKind(Path.GetExtension(path));
                if (kind == null)
                {
                    return null;
                }
                return new AssetItem
                {
                    FileName = Path.GetFileName(path),
                    AbsolutePath = path,
                    Kind = kind.Value,
                    AddedUtc = File.GetCreationTimeUtc(path)
                };
            })
            .Where(item => item != null)
            .Select(item => item!)
            .OrderByDescending(item => item.AddedUtc)
            .ToList();
    }

    /// <summary>
    /// Both lists are lower case because ClassifyKind lower-cases the extension before comparing.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp" };
    private static readonly string[] VideoExtensions = { ".mp4", ".mov", ".avi", ".wmv", ".mkv" };

    /// <summary>
    /// Classifies a file's extension into the asset library's own item kind.
    /// </summary>
    public static AssetKind? ClassifyKind(string extension)
    {
        // Lower-casing makes ".PNG" match ".png"; a file without an extension gives an empty
        // string, which matches nothing and yields null. ".gif" is checked first and gets its own
        // kind rather than Image.
        var ext = extension.ToLowerInvariant();
        if (ext == ".gif")
        {
            return AssetKind.Gif;
        }
        if (VideoExtensions.Contains(ext))
        {
            return AssetKind.Video;
        }
        if (ImageExtensions.Contains(ext))
        {
            return AssetKind.Image;
        }
        return null;
    }

    /// <summary>
    /// An unsupported extension or a failed copy returns null with error set; an unknown subject or
    /// topic throws instead.
    /// </summary>
    public AssetItem? ImportFile(Guid subjectId, Guid topicId, string sourceFilePath, out string? error)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        var topic = subject.Topics.FirstOrDefault(t => t.Id == topicId)
            ?? throw new InvalidOperationException($"Topic {topicId} not found.");

        var extension = Path.GetExtension(sourceFilePath);
        var kind = ClassifyKind(extension);
        if (kind == null)
        {
            error = $"'{Path.GetFileName(sourceFilePath)}' is not a supported image, video, or GIF file.";
            return null;
        }

        var folder = TopicFolder(subject, topic);
        // Recreates the topic folder if it went missing from disk.
        Directory.CreateDirectory(folder);

        var baseName = Path.GetFileNameWithoutExtension(sourceFilePath);
        var destination = Path.Combine(folder, baseName + extension);
        var counter = 2;
        // Worked example: importing "photo.png" when "photo.png" and "photo (2).png" exist tries
        // "photo (2).png" and then settles on "photo (3).png".
        while (File.Exists(destination))
        {
            destination = Path.Combine(folder, $"{baseName} ({counter}){extension}");
            counter++;
        }

        try
        {
            // File.Copy without overwrite throws IOException if the destination appears between
            // the check above and the copy, and that is reported through error.
            File.Copy(sourceFilePath, destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = $"Could not read '{Path.GetFileName(sourceFilePath)}' - {ex.Message}";
            return null;
        }

        error = null;
        return new AssetItem
        {
            FileName = Path.GetFileName(destination),
            AbsolutePath = destination,
            Kind = kind.Value,
            AddedUtc = File.GetCreationTimeUtc(destination)
        };
    }

    /// <summary>
    /// A missing file and a failed delete both end quietly, so the caller gets no sign of whether
    /// anything was removed.
    /// </summary>
    public void DeleteItem(Guid subjectId, Guid topicId, string fileName)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        var topic = subject.Topics.FirstOrDefault(t => t.Id == topicId)
            ?? throw new InvalidOperationException($"Topic {topicId} not found.");
        var path = Path.Combine(TopicFolder(subject, topic), fileName);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public AssetItem? RenameItem(Guid subjectId, Guid topicId, string fileName, string newName, out string? error)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);
        var topic = subject.Topics.FirstOrDefault(t => t.Id == topicId)
            ?? throw new InvalidOperationException($"Topic {topicId} not found.");
        var folder = TopicFolder(subject, topic);
        var sourcePath = Path.Combine(folder, fileName);

        if (!File.Exists(sourcePath))
        {
            error = $"'{fileName}' no longer exists.";
            return null;
        }

        // The new name is the bare name only — the original extension is always
        // preserved, never taken from what the user typed.
        var extension = Path.GetExtension(fileName);
        // Same character replacement as SanitizedFolderName, but without the "Untitled" fallback
        // or the 40-character cut; an empty result is reported as an error.
        var sanitized = new string(newName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        if (sanitized.Length == 0)
        {
            error = "Enter a name.";
            return null;
        }

        var destination = Path.Combine(folder, sanitized + extension);
        var counter = 2;
        // The case-insensitive test lets the loop stop when the candidate is the source file
        // itself. Renaming "Cat.png" to "cat" therefore targets "cat.png" rather than "cat
        // (2).png", while renaming "a.png" to "b" when another "b.png" exists gives "b (2).png".
        while (File.Exists(destination) && !string.Equals(destination, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            destination = Path.Combine(folder, $"{sanitized} ({counter}){extension}");
            counter++;
        }

        try
        {
            // When the name is exactly the current file's, nothing is moved and the item is
            // returned unchanged; a change of letter case alone is still moved.
            if (!string.Equals(destination, sourcePath, StringComparison.Ordinal))
            {
                File.Move(sourcePath, destination);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = $"Could not rename '{fileName}' - {ex.Message}";
            return null;
        }

        error = null;
        return new AssetItem
        {
            FileName = Path.GetFileName(destination),
            AbsolutePath = destination,
            // A rename keeps the original extension, so the kind it had is already the right one.
            Kind = ClassifyKind(extension) ?? default,
            AddedUtc = File.GetCreationTimeUtc(destination)
        };
    }

    /// <summary>
    /// An unknown subject throws before any file is touched.
    /// </summary>
    public void ExportSubject(Guid subjectId, string destinationZipPath)
    {
        var manifest = Load();
        var (subject, _) = FindSubject(manifest, subjectId);

        // ZipFile.Open in Create mode throws IOException when the file already exists, so an older
        // export at the same path is deleted first.
        if (File.Exists(destinationZipPath))
        {
            File.Delete(destinationZipPath);
        }

        using var archive = ZipFile.Open(destinationZipPath, ZipArchiveMode.Create);

        // subject.json carries the subject with its topics' names, folder names and order;
        // ImportSubjectFromZip needs the folder names to map entries back to topics.
        var manifestEntry = archive.CreateEntry("subject.json");
        using (var stream = manifestEntry.Open())
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(JsonSerializer.Serialize(subject, new JsonSerializerOptions { WriteIndented = true }));
        }

        foreach (var topic in subject.Topics)
        {
            var topicFolder = TopicFolder(subject, topic);
            if (!Directory.Exists(topicFolder))
            {
                continue;
            }
            // Only files directly inside a topic folder are exported. Entry names are prefixed
            // with the topic's FolderName, which is the key that import maps on.
            foreach (var file in Directory.GetFiles(topicFolder))
            {
                archive.CreateEntryFromFile(file, $"{topic.FolderName}/{Path.GetFileName(file)}");
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when subject.json is absent or deserializes to null.
    /// </summary>
    public AssetSubject ImportSubjectFromZip(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);

        var manifestEntry = archive.GetEntry("subject.json")
            ?? throw new InvalidOperationException("Not a valid Assets Library export (missing subject.json).");

        AssetSubject imported;
        using (var stream = manifestEntry.Open())
        {
            imported = JsonSerializer.Deserialize<AssetSubject>(stream)
                ?? throw new InvalidOperationException("Not a valid Assets Library export (unreadable subject.json).");
        }

        var manifest = Load();
        // Subjects are matched by trimmed name, ignoring case. A match merges into the existing
        // subject; otherwise a new subject gets its own fresh folder name instead of the exported
        // one.
        var target = manifest.Subjects.FirstOrDefault(s => string.Equals(s.Name.Trim(), imported.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        var isNewSubject = target == null;
        if (target == null)
        {
            target = new AssetSubject
            {
                Name = imported.Name,
                FolderName = SanitizedFolderName(imported.Name, Guid.NewGuid()),
                Order = manifest.Subjects.Count == 0 ? 0 : manifest.Subjects.Max(s => s.Order) + 1
            };
            Directory.CreateDirectory(SubjectFolder(target));
        }

        // Map each imported topic onto a target topic (matching name merges files rather than duplicating it)
        var folderMap = new Dictionary<string, string>(); // exported folder name -> target folder name
        foreach (var topic in imported.Topics)
        {
            // Topics are matched by name the same way. Several exported topics with the same name
            // all map into one target topic.
            var existing = target.Topics.FirstOrDefault(t => string.Equals(t.Name.Trim(), topic.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new AssetTopic
                {
                    Name = topic.Name,
                    FolderName = SanitizedFolderName(topic.Name, Guid.NewGuid()),
                    Order = topic.Order
                };
                Directory.CreateDirectory(TopicFolder(target, existing));
                target.Topics.Add(existing);
            }
            folderMap[topic.FolderName] = existing.FolderName;
        }

        // The trailing separator stops a sibling folder whose name starts with the same text from
        // passing the StartsWith test below.
        var targetRoot = Path.GetFullPath(SubjectFolder(target)) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            // Length 0 skips directory entries and empty files alike.
            if (entry.FullName == "subject.json" || entry.Length == 0)
            {
                continue;
            }
            // Splits only at the first '/', so the remainder may contain subfolders. Entries at
            // the archive root or under folders not named in subject.json are skipped.
            var parts = entry.FullName.Split('/', 2);
            if (parts.Length != 2 || !folderMap.TryGetValue(parts[0], out var targetTopicFolder))
            {
                continue;
            }
            var destination = Path.GetFullPath(Path.Combine(SubjectFolder(target), targetTopicFolder, parts[1]));
            // GetFullPath resolves ".." segments, so any entry that resolves outside this
            // subject's folder is skipped.
            if (!destination.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A file with the same name in a merged topic is overwritten, unlike ImportFile, which
            // numbers copies instead.
            entry.ExtractToFile(destination, overwrite: true);
        }

        // A matched subject was changed in place inside the loaded manifest, so only a new one
        // needs adding before the single Save.
        if (isNewSubject)
        {
            manifest.Subjects.Add(target);
        }
        Save(manifest);
        return target;
    }
}
