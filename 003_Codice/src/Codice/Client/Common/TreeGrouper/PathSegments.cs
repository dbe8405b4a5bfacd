/*
 * Splits a path into its non-empty segments, dropping a leading drive such as 'C:' when the
 * separator is a backslash.
 */
using System.Collections.Generic;

namespace Codice.Client.Common.TreeGrouper
{
    public class PathSegments
    {
        public static List<string> GetPathSegments(string fullPath, string pathSeparator)
        {
            var segments = new List<string>();

            // Example: 'C:\src\a.cs' gives ['src', 'a.cs'], and a bare 'C:' gives an empty list;
            // doubled or trailing separators leave no empty segments, and each character of the
            // separator splits on its own.
            if(pathSeparator == "\\" &&
               fullPath.Length >= 2 &&
               fullPath[1] == ':')
            {
                // remove the drive
                if(fullPath.Length == 2)
                    return segments;

                fullPath = fullPath.Substring(2);
            }

            string[] split = fullPath.Split(
                pathSeparator.ToCharArray(),
                System.StringSplitOptions.RemoveEmptyEntries);

            segments.AddRange(split);

            return segments;
        }
    }
}
