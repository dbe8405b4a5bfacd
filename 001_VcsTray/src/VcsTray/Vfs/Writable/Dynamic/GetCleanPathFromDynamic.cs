/*
 * Splits dynamic names of the form "<path>@<version><extension>" or "<path><extension>" into the
 * real path and, when present, a version byte, and normalizes a trailing "." segment. Callers use
 * the returned span to find the target node; false means the name is not a valid dynamic request.
 */
using System;
using System.IO;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal static class GetCleanPathFromDynamic
    {
        internal static bool TryGetWithVersion(
            ReadOnlySpan<char> dynamicPath, 
            string dynamicExtension, 
            out byte maxClientSupportedVersion, 
            out ReadOnlySpan<char> path)
        {
            path = null;
            maxClientSupportedVersion = 0;

            if (dynamicPath.Length <= dynamicExtension.Length)
            {
                return false;
            }

            if (!dynamicPath.EndsWith(dynamicExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            ReadOnlySpan<char> cleanDynamicPath = dynamicPath.Slice(
                0, 
                dynamicPath.Length - dynamicExtension.Length);

            // Taking the last '@' lets the path part itself contain '@'.
            int atIndex = cleanDynamicPath.LastIndexOf('@');
            if (atIndex < 0)
            {
                return false;
            }

            if (!byte.TryParse(
                    cleanDynamicPath.Slice(atIndex + 1, cleanDynamicPath.Length - (atIndex + 1)),
                    out maxClientSupportedVersion))
            {
                return false;
            }

            return TryGetValidPathFromCleanPath(
                cleanDynamicPath.Slice(0, atIndex),
                out path);
        }

        /// <summary>
        /// The same extension checks without a version; the whole remainder is validated as the
        /// path.
        /// </summary>
        internal static bool TryGetWithoutVersion(
            ReadOnlySpan<char> dynamicPath, 
            string dynamicExtension, 
            out ReadOnlySpan<char> path)
        {
            if (dynamicPath.Length <= dynamicExtension.Length)
            {
                path = null;
                return false;
            }

            if (!dynamicPath.EndsWith(dynamicExtension, StringComparison.OrdinalIgnoreCase))
            {
                path = null;
                return false;
            }

            return TryGetValidPathFromCleanPath(
                dynamicPath.Slice(0, dynamicPath.Length - dynamicExtension.Length),
                out path);
        }

        /// <summary>
        /// Rejects an empty path and one ending in the directory separator. A lone "." becomes the
        /// empty span, "name." is kept as it is, and a path ending in separator plus "." loses
        /// both, so "a" then separator then "." gives "a". When the whole path is separator plus
        /// ".", only the separator is kept.
        /// </summary>
        internal static bool TryGetValidPathFromCleanPath(
            ReadOnlySpan<char> dynamicCleanPath, 
            out ReadOnlySpan<char> path)
        {
            if (dynamicCleanPath.IsEmpty)
            {
                path = null;
                return false;
            }

            char lastChar = dynamicCleanPath[dynamicCleanPath.Length - 1];
            if (lastChar == Path.DirectorySeparatorChar)
            {
                path = null;
                return false;
            }

            if (lastChar != '.')
            {
                path = dynamicCleanPath;
                return true;
            }

            if (dynamicCleanPath.Length == 1)
            {
                path = ReadOnlySpan<char>.Empty;
                return true;
            }

            // ends with dot
            if (dynamicCleanPath[dynamicCleanPath.Length - 2] != Path.DirectorySeparatorChar)
            {
                path = dynamicCleanPath;
                return true;
            }

            // ends with ./
            path = dynamicCleanPath.Length == 2 ? 
                dynamicCleanPath.Slice(0, dynamicCleanPath.Length - 1) :
                dynamicCleanPath.Slice(0, dynamicCleanPath.Length - 2);

            return true;
        }
    }
}
