/*
 * Splits and joins repository paths that use '/' as the separator. GetParent and GetName work on
 * character spans; the *Str wrappers and Combine allocate strings.
 */
using System;

namespace Codice.CM.Common
{
    public static class CmPath
    {
        public const string CmPathSeparator = "/";
        public const char CmPathSeparatorAsChar = '/';

        public static string GetParentStr(ReadOnlySpan<char> path)
        {
            return new string(GetParent(path));
        }

        public static ReadOnlySpan<char> GetParent(ReadOnlySpan<char> path)
        {
            if (path.IsEmpty)
                return path;

            int separatorIndex = path.LastIndexOf('/');
            // For "/a/b" the last slash is at index 2, giving "/a". For "/a" it is at index 0, so
            // the root "/" is returned instead of an empty slice. A path with no slash gives -1,
            // which Slice rejects with an exception.
            return separatorIndex == 0 ? "/".AsSpan() : path.Slice(0, separatorIndex);
        }

        public static string GetNameStr(ReadOnlySpan<char> path)
        {
            return new string(GetName(path));
        }

        public static ReadOnlySpan<char> GetName(ReadOnlySpan<char> path)
        {
            if (path.IsEmpty)
                return path;

            if (path.Length == 1 && path[0] == '/')
                return ReadOnlySpan<char>.Empty;

            // For "/a/b.txt" the last slash is at index 2, so the name starts at 3 and is "b.txt".
            // A path without a slash gives -1 + 1 = 0 and returns the whole path.
            int nameStart = path.LastIndexOf('/') + 1;
            return path.Slice(nameStart);
        }

        public static string Combine(string path1, string path2)
        {
            // Only an exact "/" skips the added separator; a path1 ending in a slash otherwise
            // gets a second one. The span overload instead checks the last character.
            return path1 == "/" ? path1 + path2 : path1 + "/" + path2;
        }

        public static string Combine(ReadOnlySpan<char> path1, ReadOnlySpan<char> path2)
        {
            // Reads the last character of path1, so an empty path1 throws an index exception.
            return path1[path1.Length - 1] == '/' ?
                string.Concat(path1, path2) :
                string.Concat(path1, "/".AsSpan(), path2);
        }
    }
}
