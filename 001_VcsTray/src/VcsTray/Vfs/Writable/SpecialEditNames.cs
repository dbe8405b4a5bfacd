/*
 * Classifies file renames made by editors that save through a temporary name, looking only at name
 * suffixes and at whether one name starts with the other, with case ignored. IsSpecialEditRename
 * recognises the rename that finishes a save, and IsValidSourceAndDestination recognises the move
 * that starts one. The Has... helpers hold the suffix tests that both of them share.
 */
using System;

namespace VcsTray.Vfs.Writable
{
    internal static class SpecialEditNames
    {
        internal static bool IsSpecialEditRename(ReadOnlySpan<char> oldName, ReadOnlySpan<char> newName)
        {
            return IsTmpEditRename(oldName, newName) ||
                IsAutodeskEditRename(oldName, newName) ||
                IsBlenderEditRename(oldName, newName);
        }

        // According to the observations, we want to say that a move from srcName to dstName is
        // valid, that is, it is part of a write to a destination file. Valid examples:
        //
        // Maya.mb -> Maya.mb.tmp
        // Max.max -> Max.max~2
        //
        // An invalid example is:
        //
        // Maya.mb.tmp -> Maya.mb    (this one is already checked by IsSpecialEditRename)
        // Max.max~2 -> Max.max~2.max
        //
        internal static bool IsValidSourceAndDestination(ReadOnlySpan<char> srcName, ReadOnlySpan<char> dstName)
        {
            // Moving into a temporary name is valid and moving out of one is not, so "a.mb" ->
            // "a.mb.tmp" passes here and the reverse move fails.
            if (!HasTmpExtension(srcName) &&
                HasTmpExtension(dstName))
                return true;

            if (!HasAutodeskTempExtension(srcName) &&
                HasAutodeskTempExtension(dstName))
                return true;

            // The Blender rules run in both directions: "x.blend" -> "x.blend1" is valid, and so
            // is "x.blend@" -> "x.blend".
            if (HasBlenderExtension(srcName) &&
                HasBlenderNumberTempExtension(dstName))
                return true;

            return HasBlenderAtTempExtension(srcName) && HasBlenderExtension(dstName);
        }

        /// <summary>
        /// Example: "a.mb" -&gt; "a.mb~1.tmp" has length 10 &gt; 4 + 5, ends in ".tmp", starts with
        /// "a.mb" and has '~' at index 4, so it returns true. The length test also keeps that last
        /// index in range.
        /// </summary>
        static bool IsTmpEditRename(ReadOnlySpan<char> oldName, ReadOnlySpan<char> newName)
        {
            if (newName.Length <= oldName.Length + 5)
                return false;

            if (!HasTmpExtension(newName))
                return false;

            if (!newName.StartsWith(oldName, StringComparison.OrdinalIgnoreCase))
                return false;

            return (newName[oldName.Length] == '~');
        }

        /// <summary>
        /// Only a rename that adds exactly one character to a name ending in ".blend1" passes.
        /// </summary>
        static bool IsBlenderEditRename(ReadOnlySpan<char> oldName, ReadOnlySpan<char> newName)
        {
            if (newName.Length != oldName.Length + 1)
                return false;

            if (!newName.StartsWith(oldName, StringComparison.OrdinalIgnoreCase))
                return false;

            if (oldName.EndsWith(".blend", StringComparison.OrdinalIgnoreCase))
                return false;

            return HasBlenderNumberTempExtension(oldName);
        }

        static bool HasBlenderExtension(ReadOnlySpan<char> name)
        {
            return name.Length > 6 && name.EndsWith(".blend", StringComparison.OrdinalIgnoreCase);
        }

        static bool HasBlenderNumberTempExtension(ReadOnlySpan<char> name)
        {
            return name.Length > 7 && name.EndsWith(".blend1", StringComparison.OrdinalIgnoreCase);
        }

        static bool HasBlenderAtTempExtension(ReadOnlySpan<char> name)
        {
            return name.Length > 7 && name.EndsWith(".blend@", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the lengths and the shared prefix are checked, not which six characters were added:
        /// "s.max" -&gt; any 11-character name that starts with "s.max" passes.
        /// </summary>
        static bool IsAutodeskEditRename(ReadOnlySpan<char> oldName, ReadOnlySpan<char> newName)
        {
            if (oldName.Length < 4 
                || newName.Length != oldName.Length + AUTODESK_EXTENSION_TMP_LENGTH)
                return false;

            if (!newName.StartsWith(oldName, StringComparison.OrdinalIgnoreCase))
                return false;

            foreach (string ext in AUTODESK_EXTENSIONS)
            {
                if (oldName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        static bool HasTmpExtension(ReadOnlySpan<char> name)
        {
            return name.Length > 4 && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        static bool HasAutodeskTempExtension(ReadOnlySpan<char> name)
        {
            // The last six characters are taken as the temporary suffix and dropped, and the rest
            // must end in a known extension. A rest no longer than that extension, such as ".ma"
            // alone, is rejected.
            if (name.Length <= AUTODESK_EXTENSION_TMP_LENGTH)
                return false;

            // Remove the tmp extension (.ma~12)
            name = name.Slice(0, name.Length - AUTODESK_EXTENSION_TMP_LENGTH);

            foreach (string ext in AUTODESK_EXTENSIONS)
            {
                if (name.Length <= ext.Length)
                    continue;

                if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both the expected rename length and the stripped suffix depend on this value.
        /// </summary>
        const int AUTODESK_EXTENSION_TMP_LENGTH = 6;

        readonly static string[] AUTODESK_EXTENSIONS = { ".ma", ".mb", ".max", ".chr" };
    }
}
