/*
 * Helpers for foreign revision strings: parsing a numeric revision and recognizing an absent one,
 * where null, empty and the NO_REVISION value all count as no revision.
 */
using System;

namespace Codice.Foreign
{
    public static class ForeignRevision
    {
        public static string NO_REVISION = "0000000000000000000000000000000000000000";

        /// <summary>
        /// Parses with int.TryParse and throws a general Exception for any non-numeric text, so
        /// "42" gives 42 and "abc" throws.
        /// </summary>
        public static int GetIntValue(string rev)
        {
            int value;
            if (int.TryParse(rev, out value))
                return value;

            throw new Exception(
                string.Format(
                    "The foreign revision '{0}' cannot converted to an int value",
                    rev));
        }

        /// <summary>
        /// Compares the text exactly with NO_REVISION, so only that precise string counts besides
        /// null and empty.
        /// </summary>
        public static bool IsNullOrEmpty(string rev)
        {
            return string.IsNullOrEmpty(rev) ||
                rev == NO_REVISION;
        }
    }
}
