using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace App.Core.Services
{
    /// <summary>
    /// Maps typeface names to font families loaded from embedded font files, caching each
    /// successful lookup; failed lookups are not cached, so they are retried on every call.
    /// </summary>
    public static class WorkingFontLocator
    {
        /// <summary>
        /// Created on the first Resolve after the map changes, so reading or replacing the font
        /// map (every deck save and open does) never loads the WPF font types.
        /// </summary>
        private static Dictionary<string, FontFamily>? _cache;
        private static bool _cacheStale;

        public static IReadOnlyDictionary<string, string> EmbeddedFontPaths
        {
            get => _embeddedFontPaths;
            // Replacing the map clears the cache so no family from the previous package outlives
            // it.
            set { _embeddedFontPaths = value; _cacheStale = true; }
        }
        private static IReadOnlyDictionary<string, string> _embeddedFontPaths = new Dictionary<string, string>();

        public static FontFamily? Resolve(string typefaceName)
        {
            if (typefaceName == null) return null;
            if (_cache == null || _cacheStale) { _cache = new(); _cacheStale = false; }
            if (_cache.TryGetValue(typefaceName, out var cached)) return cached;

            if (!EmbeddedFontPaths.TryGetValue(typefaceName, out var absPath) || !File.Exists(absPath))
                return null;

            var fileUri = new Uri(absPath, UriKind.Absolute);
            
            // Loads the first family of the named file alone, not of its whole folder, so fonts
            // sharing a folder each resolve to their own file.
            var family = Fonts.GetFontFamilies(fileUri).FirstOrDefault();
            if (family is null) return null;

            _cache[typefaceName] = family;
            return family;
        }
    }
}
