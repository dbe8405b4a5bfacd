/*
 * Holds two sets of image file extensions that callers check extensions against. Both sets use
 * ordinal case-insensitive comparison, so ".PNG" matches ".png". Every entry carries its leading
 * dot, matching what PathHelper.GetExtension returns.
 */
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public static class NativeImageFormats
    {
        public static readonly HashSet<string> AVALONIA_SUPPORTED_EXTENSIONS =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ".bmp",
                ".gif",
                ".heif",
                ".ico",
                ".jpg",
                ".jpeg",
                ".png",
                ".wbmp",
                ".webp"
            };

        /// <summary>
        /// The two sets overlap only in part: ".heif", ".ico", ".wbmp" and ".webp" appear only in
        /// the first set, and ".psd", ".tga" and ".exr" only here.
        /// </summary>
        public static readonly HashSet<string> UNITY_SUPPORTED_EXTENSIONS =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ".bmp",
                ".exr",
                ".gif",
                ".hdr",
                ".iff",
                ".jpeg",
                ".jpg",
                ".pct",
                ".pic",
                ".pict",
                ".png",
                ".psd",
                ".tga",
                ".tif",
                ".tiff",
            };
    }
}
