/*
 * Tells whether a file extension names a format whose contents are already compressed. The set is
 * built on first use, stored in a static field and reused after that.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Provides knowledge about what files are already compressed.
    /// </summary>
    public static class WellKnownCompressedFiles
    {
        /// <summary>
        /// Null until the first lookup. Being volatile, once one thread has stored the set, other
        /// threads read that stored reference. Two threads that both see null each build an
        /// identical set, and the later assignment replaces the earlier one.
        /// </summary>
        private static volatile HashSet<string> mCompressedExtensions;

        /// <summary>
        /// Checks whether a file extension belongs to an already-compressed format
        /// (archives, media, installers). The extension should include its leading dot.
        /// </summary>
        public static bool IsAlreadyCompressed(string extension)
        {
            // Null or empty input returns false before the set is touched, so it never forces
            // initialization.
            if (string.IsNullOrEmpty(extension))
                return false;

            if (mCompressedExtensions == null)
                mCompressedExtensions = InitializeCompressedExtensions();

            // The lookup is an exact match on the whole string, so "zip" without the dot, or a
            // compound name such as ".tar.gz", matches only if that exact text is in the set.
            return mCompressedExtensions.Contains(extension);
        }

        private static HashSet<string> InitializeCompressedExtensions()
        {
            // The ordinal ignore-case comparer makes ".ZIP", ".Zip" and ".zip" all match the
            // ".zip" entry.
            HashSet<string> extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Archives and compression formats
            extensions.Add(".7z");
            extensions.Add(".bz2");
            extensions.Add(".cab");
            extensions.Add(".gz");
            extensions.Add(".lz");
            extensions.Add(".lzh");
            extensions.Add(".lzma");
            extensions.Add(".rar");
            extensions.Add(".tbz2");
            extensions.Add(".tgz");
            extensions.Add(".txz");
            extensions.Add(".xz");
            extensions.Add(".zip");
            extensions.Add(".zst");

            // Audio
            extensions.Add(".aac");
            extensions.Add(".flac");
            extensions.Add(".m4a");
            extensions.Add(".mp3");
            extensions.Add(".ogg");
            extensions.Add(".opus");
            extensions.Add(".wma");

            // Documents (OOXML / PDF / ePub)
            extensions.Add(".docx");
            extensions.Add(".epub");
            extensions.Add(".odp");
            extensions.Add(".ods");
            extensions.Add(".odt");
            extensions.Add(".pdf");
            extensions.Add(".pptx");
            extensions.Add(".xlsx");
            extensions.Add(".woff");
            extensions.Add(".woff2");

            // Images
            extensions.Add(".avif");
            extensions.Add(".gif");
            extensions.Add(".heic");
            extensions.Add(".heif");
            extensions.Add(".jp2");
            extensions.Add(".jpeg");
            extensions.Add(".jpg");
            extensions.Add(".png");
            extensions.Add(".webp");

            // Packages and installers
            extensions.Add(".aab");
            extensions.Add(".apk");
            extensions.Add(".crx");
            extensions.Add(".deb");
            extensions.Add(".ear");
            extensions.Add(".gem");
            extensions.Add(".ipa");
            extensions.Add(".jar");
            extensions.Add(".nupkg");
            extensions.Add(".rpm");
            extensions.Add(".unitypackage");
            extensions.Add(".vsix");
            extensions.Add(".war");
            extensions.Add(".whl");
            extensions.Add(".xpi");

            // Video
            extensions.Add(".3gp");
            extensions.Add(".avi");
            extensions.Add(".flv");
            extensions.Add(".m4v");
            extensions.Add(".mkv");
            extensions.Add(".mov");
            extensions.Add(".mp4");
            extensions.Add(".mpeg");
            extensions.Add(".mpg");
            extensions.Add(".ogv");
            extensions.Add(".webm");
            extensions.Add(".wmv");

            return extensions;
        }
    }
}
