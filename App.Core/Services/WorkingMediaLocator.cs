using System.IO;

namespace App.Core.Services
{
    /// <summary>
    /// Resolves relative media paths (e.g. "media/audio_clip.mp3") relative to the manifest 
    /// root supplied by the working package loader.
    /// </summary>
    public static class WorkingMediaLocator
    {
        public static string? CurrentMediaRoot { get; set; }

        public static string? ResolveAbsolutePath(string relativeMediaPath)
        {
            if (string.IsNullOrWhiteSpace(relativeMediaPath) || CurrentMediaRoot is null)
                return null;

            // Only the file name is kept, so "media/sub/clip.mp3" resolves to CurrentMediaRoot
            // plus "clip.mp3"; any subfolders are dropped.
            var fileName = Path.GetFileName(relativeMediaPath);

            // File existence is not checked here.
            return Path.Combine(CurrentMediaRoot, fileName);
        }
    }
}
