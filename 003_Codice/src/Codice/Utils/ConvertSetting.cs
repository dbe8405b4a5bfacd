/*
 * Converts between string or Guid lists and separator-joined strings for settings, with a
 * semicolon as the path separator.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Codice.Utils
{
    public class ConvertSetting
    {
        const string PATH_SEPARATOR = ";";

        public static string ToPathString(List<string> values)
        {
            return ToString(values, PATH_SEPARATOR);
        }

        /// <summary>
        /// Appends the separator after every value, including the last: ["a", "b"] becomes "a;b;".
        /// Both a null list and an empty list give an empty string.
        /// </summary>
        public static string ToString(List<string> values, string separator)
        {
            if (values == null)
                return string.Empty;

            StringBuilder result = new StringBuilder();

            foreach (string value in values)
            {
                result.Append(value);
                result.Append(separator);
            }

            return result.ToString();
        }

        public static string ToString(List<Guid> values, string separator)
        {
            if (values == null)
                return string.Empty;

            StringBuilder result = new StringBuilder();

            foreach (Guid value in values)
            {
                result.Append(value);
                result.Append(separator);
            }

            return result.ToString();
        }

        public static List<string> ToPathList(string values)
        {
            return ToList(values, PATH_SEPARATOR);
        }

        /// <summary>
        /// Empty pieces are dropped, so the trailing separator written by ToString round-trips:
        /// "a;b;" gives ["a", "b"]. Empty strings in the original list do not survive.
        /// </summary>
        public static List<string> ToList(string values, string separator)
        {
            if (string.IsNullOrEmpty(values))
                return new List<string>();

            return new List<string>(values.Split(
                new string[] { separator }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Each piece goes to the Guid constructor, which throws on a piece that is not a valid
        /// GUID, so one bad entry fails the whole list.
        /// </summary>
        public static List<Guid> ToGuidList(string values, string separator)
        {
            List<string> split = ToList(values, separator);
            List<Guid> guids = new List<Guid>();

            foreach (string s in split)
            {
                guids.Add(new Guid(s));
            }

            return guids;
        }
    }
}
