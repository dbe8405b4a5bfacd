/*
 * Checks whether a slice of a rule string contains no character that rules it out as a literal
 * path, file name or extension, which lets RuleExtractor tell plain rules from wildcard ones. The
 * character sets come from the platform's invalid path and file-name characters plus '*' and '?',
 * with '/' also barred from names. They are built on first use and cached per instance, so results
 * depend on the operating system.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Matcher
{
    public class PathValidator
    {
        /// <summary>
        /// Checks from start to the end of the string.
        /// </summary>
        public bool IsValidPath(string rule, int start)
        {
            return IsValidPath(rule, start, rule.Length - start);
        }

        public bool IsValidName(string rule, int start)
        {
            return IsValidName(rule, start, rule.Length - start);
        }

        internal bool IsValidPath(string rule, int start, int count)
        {
            return rule.IndexOfAny(GetInvalidPathChars(), start, count) == -1;
        }

        internal bool IsValidName(string rule, int start, int count)
        {
            return rule.IndexOfAny(GetInvalidNameChars(), start, count) == -1;
        }

        internal bool IsValidExtension(string rule, int start)
        {
            return rule.IndexOfAny(GetInvalidExtensionChars(), start) == -1;
        }

        char[] GetInvalidNameChars()
        {
            if (mInvalidNameChars == null)
            {
                List<char> chars = new List<char>(Path.GetInvalidFileNameChars());

                if (!chars.Contains('*')) chars.Add('*');
                if (!chars.Contains('?')) chars.Add('?');
                // Barring '/' means a name check rejects anything with a directory part; for
                // example, "a/b" passes as a path but not as a name.
                if (!chars.Contains('/')) chars.Add('/');

                chars.Reverse();

                mInvalidNameChars = chars.ToArray();
            }

            return mInvalidNameChars;
        }

        char[] GetInvalidPathChars()
        {
            if (mInvalidPathChars == null)
            {
                List<char> chars = new List<char>(Path.GetInvalidPathChars());

                if (!chars.Contains('*')) chars.Add('*');
                if (!chars.Contains('?')) chars.Add('?');

                // Reversing puts the added wildcard characters at the front of the array.
                chars.Reverse(); // to use .IndexOfAny optimally

                mInvalidPathChars = chars.ToArray();
            }

            return mInvalidPathChars;
        }

        char[] GetInvalidExtensionChars()
        {
            if (mInvalidExtensionChars == null)
            {
                char[] invalidNames = GetInvalidNameChars();

                // The extension set is '.' followed by the name set, so "dll" passes while
                // "tar.gz" fails on its inner dot.
                mInvalidExtensionChars = new char[1 + invalidNames.Length];
                mInvalidExtensionChars[0] = '.';
                System.Array.Copy(invalidNames, 0, mInvalidExtensionChars, 1, invalidNames.Length);
            }

            return mInvalidExtensionChars;
        }

        char[] mInvalidPathChars;
        char[] mInvalidNameChars;
        char[] mInvalidExtensionChars;
    }
}
