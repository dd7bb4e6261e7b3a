using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using App.Core.Models;

namespace App.Core.Services
{
    public static class DeckFileService
    {
        /// <summary>
        /// Written into every manifest; Load never reads it back.
        /// </summary>
        private const int FormatVersion = 1;

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
        };

        public static void Save(Deck deck, string filePath)
        {
            WriteBytesAtomically(BuildZipBytes(Prepare(deck)), filePath);
        }

        // Everything a disk write needs, snapshotted synchronously so the zip can be written
        // without reading the deck's live collections.
        public sealed record PendingSave(byte[] ManifestJson, byte[] SlidesJson, byte[] ElementsJson,
            byte[] AnnotationsJson, byte[] SessionsJson,
            IReadOnlyList<(string SourceFile, string EntryName)> MediaFiles,
            byte[] FontsJson, IReadOnlyList<(string SourceFile, string EntryName)> FontFiles);

        // Main-thread half of a save: serialize everything and decide which media/font files to
        // pack - deterministic immediately (file names fail now, not silently inside the zip write
        // a moment later).
        public static PendingSave Prepare(Deck deck)
        {
            // The timestamp is stamped on the live deck before serializing, so it changes even if
            // the later disk write fails.
            deck.ModifiedUtc = DateTime.UtcNow;

            var manifestJson = JsonSerializer.SerializeToUtf8Bytes(
                new Manifest(FormatVersion, AppVersionString, deck.Id, deck.Title, deck.DefaultTransition, deck.CreatedUtc, deck.ModifiedUtc),
                JsonOptions);

            var slideDtos = deck.Slides.Select(ToSlideDto).ToList();
            var slidesJson = JsonSerializer.SerializeToUtf8Bytes(slideDtos, JsonOptions);

            // Elements and strokes are stored flat across all slides and regrouped by SlideId on
            // load, so each must carry its slide's id.
            var allElements = deck.Slides.SelectMany(s => s.Elements).ToList();
            var elementsJson = JsonSerializer.SerializeToUtf8Bytes(allElements, JsonOptions);

            var allStrokes = deck.Slides.SelectMany(s => s.Annotations).ToList();
            var annotationsJson = JsonSerializer.SerializeToUtf8Bytes(allStrokes, JsonOptions);

            var sessionsJson = JsonSerializer.SerializeToUtf8Bytes(deck.Sessions, JsonOptions);
            var mediaFiles = ResolveMediaFiles(deck);
            var (fontsJson, fontFiles) = ResolveFontFiles();

            return new PendingSave(manifestJson, slidesJson, elementsJson, annotationsJson, sessionsJson,
                mediaFiles, fontsJson, fontFiles);
        }

        private static (byte[] FontsJson, IReadOnlyList<(string, string)> FontFiles) ResolveFontFiles()
        {
            // Only embedded font files that still exist on disk are packed.
            var fontNameToEntry = new Dictionary<string, string>();
            var fontFiles = new List<(string, string)>();
            int fontIndex = 0;
            foreach (var (fontName, sourcePath) in WorkingFontLocator.EmbeddedFontPaths)
            {
                // Fonts whose files are gone are left out of both fonts.json and the archive, so
                // the map never points at a missing entry.
                if (!File.Exists(sourcePath)) continue;
                // A running index gives each font its own folder, so fonts keep their original
                // extension without file name clashes; e.g. the second found .ttf becomes
                // "fonts/2/font.ttf".
                var entryName = $"fonts/{++fontIndex}/font{Path.GetExtension(sourcePath)}";
                fontNameToEntry[fontName] = entryName;
                fontFiles.Add((sourcePath, entryName));
            }

            var fontsJson = JsonSerializer.SerializeToUtf8Bytes(fontNameToEntry, JsonOptions);
            return (fontsJson, fontFiles);
        }

        // Worker-thread half: writes the full deck document (manifest.json, slides.json,
        // elements.json, annotations.json, sessions.json, fonts.json, plus media/* and
        // fonts/{n}/font.*) to an in-memory buffer, NOT a disk path.
        public static byte[] BuildZipBytes(PendingSave pending)
        {
            using var memory = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed; the central
            // directory is only written on dispose, so ToArray must come after this block.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            {
                WriteEntry(zip, "manifest.json", pending.ManifestJson);
                WriteEntry(zip, "slides.json", pending.SlidesJson);
                WriteEntry(zip, "elements.json", pending.ElementsJson);
                WriteEntry(zip, "annotations.json", pending.AnnotationsJson);
                WriteEntry(zip, "sessions.json", pending.SessionsJson);
                WriteEntry(zip, "fonts.json", pending.FontsJson);

                foreach (var (sourceFile, entryFileName) in pending.MediaFiles)
                    zip.CreateEntryFromFile(sourceFile, $"media/{entryFileName}");

                foreach (var (sourceFile, entryName) in pending.FontFiles)
                    zip.CreateEntryFromFile(sourceFile, entryName);
            }

            // ToArray copies the finished archive, so the returned bytes stay valid after the
            // memory stream is disposed.
            return memory.ToArray();
        }

        // A .tmp sibling + atomic replace so a reboot/power cut/crash while the zip is
        // being written can't destroy the last good save file.
        public static void WriteBytesAtomically(byte[] zipBytes, string filePath)
        {
            var tempPath = filePath + ".tmp";
            // If the process dies here only the .tmp file is partial; the previous save at
            // filePath stays intact until the move replaces it in one step.
            File.WriteAllBytes(tempPath, zipBytes);
            // A stale .tmp from an earlier failed save is overwritten by the write above, so it
            // never blocks the next save.
            File.Move(tempPath, filePath, overwrite: true);
        }

        public static DeckLoadResult Load(string filePath)
        {
            using var zip = ZipFile.OpenRead(filePath);

            var manifest = ReadJson<Manifest>(zip, "manifest.json");
            var slideDtos = ReadJson<List<SlideDto>>(zip, "slides.json") ?? new List<SlideDto>();
            var allElements = ReadJson<List<SlideElement>>(zip, "elements.json") ?? new List<SlideElement>();
            var allStrokes = ReadJson<List<AnnotationStroke>>(zip, "annotations.json") ?? new List<AnnotationStroke>();
            var sessions = ReadJson<List<ClassSession>>(zip, "sessions.json") ?? new List<ClassSession>();

            // A lookup returns an empty sequence for a slide id with no elements, so slides
            // without content load with empty collections rather than failing.
            var elementsBySlide = allElements.ToLookup(e => e.SlideId);
            var annotationsBySlide = allStrokes.ToLookup(a => a.SlideId);

            var slides = slideDtos
                .Select(dto => new Slide
                {
                    Id = dto.Id,
                    DeckId = dto.DeckId,
                    Order = dto.Order,
                    Type = dto.Type,
                    StaticImagePath = dto.StaticImagePath,
                    BackgroundColor = dto.BackgroundColor,
                    BackgroundImagePath = dto.BackgroundImagePath,
                    TransitionOverride = dto.TransitionOverride,
                    CreatedBlank = dto.CreatedBlank,
                    ContentLayoutModified = dto.ContentLayoutModified,
                    PreMoveAnnotationIds = dto.PreMoveAnnotationIds,
                    ZoomScale = dto.ZoomScale,
                    ZoomPanX = dto.ZoomPanX,
                    ZoomPanY = dto.ZoomPanY,
                    Elements = new System.Collections.ObjectModel.ObservableCollection<SlideElement>(elementsBySlide[dto.Id]),
                    Annotations = annotationsBySlide[dto.Id].OrderBy(a => a.CreatedUtc).ToList(),
                })
                .OrderBy(s => s.Order)
                .ToList();

            var deck = new Deck
            {
                Id = manifest?.DeckId ?? Guid.NewGuid(),
                Title = manifest?.Title ?? "Untitled Deck",
                DefaultTransition = manifest?.DefaultTransition ?? TransitionType.Fade,
                CreatedUtc = manifest?.CreatedUtc ?? DateTime.UtcNow,
                ModifiedUtc = manifest?.ModifiedUtc ?? DateTime.UtcNow,
                Slides = slides,
                Sessions = sessions,
            };

            // Fonts are extracted under the media folder, so media must be extracted first to
            // create and name that folder.
            var mediaFolder = ExtractMedia(zip, deck.Id);
            var extractedFonts = ExtractFonts(zip, mediaFolder);
            return new DeckLoadResult(deck, mediaFolder, extractedFonts);
        }

        // Reads just the manifest entry of a deck file and returns its deck id - no
        // slides/elements/media extraction, unlike the full Load path. Returns null on any
        // read failure/corrupt file.
        public static Guid? TryReadDeckId(string filePath)
        {
            try
            {
                using var zip = ZipFile.OpenRead(filePath);
                return ReadJson<Manifest>(zip, "manifest.json")?.DeckId;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Library-metadata peek: manifest.json (title, creation) plus sessions.json (resume/part
        // state) only - never media, so a deck can be listed without the extraction a full
        // Load() runs. Returns null on any read failure/corrupt file.
        public static DeckSummary? PeekSummary(string filePath)
        {
            try
            {
                using var zip = ZipFile.OpenRead(filePath);

                var manifest = ReadJson<Manifest>(zip, "manifest.json");
                // Without a manifest there is no id or title to list, so the file is treated as
                // unreadable.
                if (manifest == null) return null;
                var sessions = ReadJson<List<ClassSession>>(zip, "sessions.json") ?? new List<ClassSession>();

                var lastSession = sessions.LastOrDefault();
                var lastPart = lastSession?.Parts.LastOrDefault();
                // A session is resumable only when its last part has no end time; an empty session
                // list or a session with no parts gives false.
                bool hasResumableSession = lastPart is { EndedUtc: null };

                // slides.json only matters for the resumable case (to clamp LastSlideIndex) - skipped
                // entirely for an ended session, so this stays a pure manifest+sessions peek.
                var slideCount = 0;
                if (hasResumableSession)
                {
                    try
                    {
                        // A failure reading slides here only loses the count; the summary is still
                        // returned.
                        var slides = ReadJson<List<SlideDto>>(zip, "slides.json");
                        slideCount = slides?.Count ?? 0;
                    }
                    catch (Exception)
                    {
                        // Non-fatal: the slide count just stays 0.
                    }
                }

                return new DeckSummary(
                    manifest.DeckId,
                    manifest.Title,
                    manifest.CreatedUtc,
                    hasResumableSession,
                    slideCount,
                    hasResumableSession ? Math.Clamp(lastPart!.LastSlideIndex, 0, Math.Max(slideCount - 1, 0)) : 0,
                    hasResumableSession ? lastPart!.PartNumber : 0);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Returns the final absolute path each embedded font was extracted to, keyed by font
        // name as declared in the archive's own fonts.json. An already existing file at the
        // destination is overwritten, as an earlier save may have held another font at the same
        // index; only a file still locked by an earlier open is reused.
        private static IReadOnlyDictionary<string, string> ExtractFonts(ZipArchive zip, string mediaFolder)
        {
            var fontsMap = ReadJson<Dictionary<string, string>>(zip, "fonts.json");
            // A deck without fonts.json or with an empty map yields an empty result, not null.
            if (fontsMap == null || fontsMap.Count == 0) return new Dictionary<string, string>();

            // Only entries declared in fonts.json are extracted, and only to paths inside the
            // media folder.
            var fullMediaFolder = Path.GetFullPath(mediaFolder) + Path.DirectorySeparatorChar;
            var extracted = new Dictionary<string, string>();

            foreach (var (fontName, entryName) in fontsMap)
            {
                var entry = zip.GetEntry(entryName);
                // Names in fonts.json without a matching archive entry are skipped and absent from
                // the result.
                if (entry == null) continue;
                // The combined path is normalized before the prefix check, so an entry name such
                // as "fonts/../../x" resolves outside the media folder and is skipped instead of
                // extracted.
                var destinationPath = Path.GetFullPath(Path.Combine(mediaFolder, entryName.Replace('/', Path.DirectorySeparatorChar)));
                if (!destinationPath.StartsWith(fullMediaFolder, StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                try
                {
                    // The same deck must be able to be opened more than once without the second
                    // copy failing against the first's still-locked destination file.
                    entry.ExtractToFile(destinationPath, overwrite: true);
                }
                catch (IOException) when (File.Exists(destinationPath))
                {
                    // Benign race with another thread/process already extracting the same entry, or
                    // the file is still locked by an earlier open of this deck.
                }
                // The font is recorded whether it was just extracted or already present.
                extracted[fontName] = destinationPath;
            }
            return extracted;
        }

        private static List<(string SourceFile, string EntryName)> ResolveMediaFiles(Deck deck)
        {
            var result = new List<(string SourceFile, string EntryName)>();
            var seenEntryNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var relativeOrAbsolute in CollectMediaPaths(deck))
            {
                var resolved = WorkingMediaLocator.ResolveAbsolutePath(relativeOrAbsolute);
                if (resolved == null || !File.Exists(resolved)) continue;

                var entryName = Path.GetFileName(resolved);
                // Media entries are flattened to the bare file name, so two different files
                // sharing a name would collide in media/; the same resolved file referenced twice
                // is packed once.
                if (seenEntryNames.TryGetValue(entryName, out var existing))
                {
                    // This throws during Prepare, before anything is written, so the existing save
                    // file is left untouched.
                    if (!string.Equals(existing, resolved, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"Two different media files are both named '{entryName}' and can't be saved together - rename one of the source images and re-import.");
                    continue;
                }
                seenEntryNames[entryName] = resolved;
                result.Add((resolved, entryName));
            }

            return result;
        }

        private static string ExtractMedia(ZipArchive zip, Guid deckId)
        {
            // The folder is keyed by deck id, so reopening the same deck reuses it and media files
            // are overwritten in place.
            var folder = Path.Combine(Path.GetTempPath(), "NTClass", "Open", deckId.ToString("N"));
            Directory.CreateDirectory(folder);

            // Same entry-name-traversal hardening as ExtractFonts - an entry literally named
            // "media/../foo" would otherwise write outside this deck's own folder.
            var fullFolder = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                if (!entry.FullName.StartsWith("media/", StringComparison.OrdinalIgnoreCase)) continue;
                // Directory entries such as "media/" have an empty Name and are skipped.
                if (entry.Name.Length == 0) continue;

                // Only the entry's file name is used, so any subfolders under media/ are flattened
                // into one folder.
                var destinationPath = Path.GetFullPath(Path.Combine(folder, entry.Name));
                // The trailing separator on fullFolder keeps a sibling folder that shares the
                // prefix (for example "...\abcX") from passing this check.
                if (!destinationPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase)) continue;
                entry.ExtractToFile(destinationPath, overwrite: true);
            }

            return folder;
        }

        private static IEnumerable<string> CollectMediaPaths(Deck deck)
        {
            foreach (var slide in deck.Slides)
            {
                if (slide.StaticImagePath != null) yield return slide.StaticImagePath;
                if (slide.BackgroundImagePath != null) yield return slide.BackgroundImagePath;

                foreach (var element in slide.Elements)
                {
                    if (element.ImagePath == null) continue;
                    // Only image, video and GIF elements have their ImagePath packed; other kinds
                    // are ignored even if the path is set.
                    if (element.Kind is ElementKind.Image or ElementKind.Video or ElementKind.Gif)
                        yield return element.ImagePath;
                }
            }
        }

        private static SlideDto ToSlideDto(Slide s) => new(
            s.Id, s.DeckId, s.Order, s.Type, s.StaticImagePath, s.BackgroundColor, s.BackgroundImagePath, s.TransitionOverride,
            s.CreatedBlank, s.ContentLayoutModified, s.PreMoveAnnotationIds,
            s.ZoomScale, s.ZoomPanX, s.ZoomPanY);

        private static void WriteEntry(ZipArchive zip, string entryName, byte[] content)
        {
            using var stream = zip.CreateEntry(entryName).Open();
            stream.Write(content, 0, content.Length);
        }

        private static T? ReadJson<T>(ZipArchive zip, string entryName)
        {
            var entry = zip.GetEntry(entryName);
            // A missing entry returns null for reference types, which callers replace with empty
            // lists or defaults.
            if (entry == null) return default;
            using var stream = entry.Open();
            // Deserialization uses default options, matching the writer's options apart from
            // indentation, which reading ignores.
            return JsonSerializer.Deserialize<T>(stream);
        }

        /// <summary>
        /// Falls back to "0.0.0" when the assembly carries no version.
        /// </summary>
        private static string AppVersionString =>
            Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

        private sealed record Manifest(
            int FormatVersion,
            string AppVersion,
            Guid DeckId,
            string Title,
            TransitionType DefaultTransition,
            DateTime CreatedUtc,
            DateTime? ModifiedUtc = null);

        // Small summary for a library/manager listing - deliberately much smaller than Deck/Session:
        // no slides/elements/media, just enough to render a card and decide take-over-vs-resume.
        // PartNumber is 0 when there's no resumable session to describe.
        public sealed record DeckSummary(
            Guid DeckId,
            string Title,
            DateTime CreatedUtc,
            bool HasResumableSession,
            int SlideCount,
            int LastSlideIndex,
            int PartNumber);

        private sealed record SlideDto(
            Guid Id,
            Guid DeckId,
            int Order,
            SlideType Type,
            string? StaticImagePath,
            string? BackgroundColor,
            string? BackgroundImagePath,
            TransitionType? TransitionOverride,
            bool CreatedBlank = false,
            bool ContentLayoutModified = false,
            List<Guid>? PreMoveAnnotationIds = null,
            double? ZoomScale = null,
            double? ZoomPanX = null,
            double? ZoomPanY = null);
    }
}
