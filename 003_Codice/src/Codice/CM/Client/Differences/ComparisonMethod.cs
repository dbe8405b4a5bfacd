/*
 * Converts comparison-method text into ComparisonMethodTypes values and back. Parsing first tries
 * the enum's own member names. It then falls back to two families of lowercase aliases, a short
 * older set and a spelled-out newer set, and both families map to the same four values.
 */
using System;

namespace Codice.CM.Client.Differences
{
    public static class ComparisonMethod
    {
        /// <summary>
        /// Older spellings; each pairs with a newer spelling below, and the pair maps to one enum
        /// value.
        /// </summary>
        const string OLD_COMPARISON_IGNORE_NONE = "none";
        const string OLD_COMPARISON_IGNORE_EOL = "eol";
        const string OLD_COMPARISON_IGNORE_WHITESPACES = "whitespaces";
        const string OLD_COMPARISON_IGNORE_EOLWHITESPACES = "eol&whitespaces";

        const string COMPARISON_RECOGNIZE_ALL = "recognizeall";
        const string COMPARISON_IGNORE_EOL = "ignoreeol";
        const string COMPARISON_IGNORE_WHITESPACES = "ignorewhitespaces";
        const string COMPARISON_IGNORE_EOLWHITESPACES = "ignoreeolandwhitespaces";

        public static bool TryGetTypeFromString(
            string comparisonMethod,
            out ComparisonMethodTypes comparisonType)
        {
            // Null or empty input yields NotIgnore but returns false, so callers can tell a
            // default from a real match.
            if (comparisonMethod == null || comparisonMethod == string.Empty)
            {
                comparisonType = ComparisonMethodTypes.NotIgnore;
                return false;
            }

            // Member names match case-insensitively, so "IgnoreEOL" gives IgnoreEol. A parse
            // failure is swallowed and the alias table is tried next. For example,
            // "Eol&WhiteSpaces" can be no member name, yet once lowercased it matches the old
            // alias and gives IgnoreEolWhiteSpaces.
            try
            {
                comparisonType = (ComparisonMethodTypes)Enum.Parse(
                    typeof(ComparisonMethodTypes), comparisonMethod, true);
                return true;
            }
            catch
            {
            }

            comparisonMethod = comparisonMethod.ToLower();

            switch (comparisonMethod)
            {
                case OLD_COMPARISON_IGNORE_NONE:
                case COMPARISON_RECOGNIZE_ALL:
                    comparisonType = ComparisonMethodTypes.NotIgnore;
                    return true;

                case OLD_COMPARISON_IGNORE_EOL:
                case COMPARISON_IGNORE_EOL:
                    comparisonType = ComparisonMethodTypes.IgnoreEol;
                    return true;

                case OLD_COMPARISON_IGNORE_WHITESPACES:
                case COMPARISON_IGNORE_WHITESPACES:
                    comparisonType = ComparisonMethodTypes.IgnoreWhiteSpaces;
                    return true;

                case OLD_COMPARISON_IGNORE_EOLWHITESPACES:
                case COMPARISON_IGNORE_EOLWHITESPACES:
                    comparisonType = ComparisonMethodTypes.IgnoreEolWhiteSpaces;
                    return true;

                // Unrecognized text falls back to NotIgnore with a false result.
                default:
                    comparisonType = ComparisonMethodTypes.NotIgnore;
                    return false;
            }
        }

        /// <summary>
        /// Unlike TryGetTypeFromString, matching here is case-sensitive and takes no aliases; an
        /// unknown name makes Enum.Parse throw.
        /// </summary>
        public static int GetTypeIndexFromString(string typeString)
        {
            return (int)System.Enum.Parse(typeof(ComparisonMethodTypes), typeString);
        }

        /// <summary>
        /// An index with no matching member comes back as its number in text.
        /// </summary>
        public static string GetStringFromTypeIndex(int index)
        {
            return ((ComparisonMethodTypes)index).ToString();
        }
    }
}
