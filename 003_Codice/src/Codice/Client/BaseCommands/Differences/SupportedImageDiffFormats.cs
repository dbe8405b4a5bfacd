/*
 * Answers whether a path or extension is an image format the diff can preview. It asks the preview
 * generator factory first and falls back to a fixed set of native formats; a null or empty path or
 * extension is never supported.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public static class SupportedImageDiffFormats
    {
        public static bool IsSupported(
            string path,
            IPreviewGeneratorFactory previewGeneratorFactory)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            // Path.GetExtension keeps the leading dot, so both the factory and the native set are
            // queried with dotted extensions such as ".png".
            string extension = Path.GetExtension(path).Trim();
            return IsSupportedExtension(extension, previewGeneratorFactory);
        }

        public static bool IsSupportedExtension(
            string extension,
            IPreviewGeneratorFactory previewGeneratorFactory)
        {
            if (string.IsNullOrEmpty(extension))
                return false;

            if (previewGeneratorFactory != null &&
                previewGeneratorFactory.IsSupportedExtension(extension))
                return true;

            // Matching follows the comparer of the native set.
            return GetSupportedExtensions().Contains(extension);
        }

        /// <summary>
        /// Returns the shared set itself rather than a copy.
        /// </summary>
        public static HashSet<string> GetSupportedExtensions()
        {
            return NativeImageFormats.AVALONIA_SUPPORTED_EXTENSIONS;
        }
    }
}
