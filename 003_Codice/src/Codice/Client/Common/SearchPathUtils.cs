/*
 * Matches element names against search patterns in three modes chosen from the pattern. A quoted
 * pattern must equal the whole name, a pattern containing "*." compares extensions, and anything
 * else is a substring search. Comparisons ignore case on Windows and are ordinal elsewhere.
 */
using System;
using System.IO;

using Codice.Utils;

namespace Codice.Client.Common
{
  public class SearchPathUtils
  {
    static bool IsExtensionMatch(string elementName, string pattern)
    {
      // The substring starts at the dot of the last "*.", so "*.cs" gives ".cs" to compare with
      // Path.GetExtension. Any text before the "*." is ignored.
      string extension =
        pattern.Substring(pattern.LastIndexOf(EXTENSION_PATTERN) + 1);

      string elementNameExtension = Path.GetExtension(elementName);

      return mStringComparer.Compare(elementNameExtension, extension) == 0;
    }

    static bool IsDefaultExactMatch(string elementName, string pattern)
    {
      // Drops the first and last characters, which are the quotes, so a quoted a.txt matches only
      // a name exactly equal to a.txt.
      string exactPattern = pattern.Substring(1, pattern.Length - 2);

      return mStringComparer.Compare(exactPattern, elementName) == 0;
    }

    static bool IsDefaultMatch(string elementName, string pattern)
    {
      return elementName.IndexOf(pattern, mStringComparison) >= 0;
    }

    public static bool IsMatch(string elementName, string pattern)
    {
      MatchMode matchMode = GetMatchMode(pattern);

      switch (matchMode)
      {
        case MatchMode.Default:
          return IsDefaultMatch(elementName, pattern);
        case MatchMode.Exact:
          return IsDefaultExactMatch(elementName, pattern);
        case MatchMode.Extension:
          return IsExtensionMatch(elementName, pattern);
      }

      return false;
    }

    static MatchMode GetMatchMode(string pattern)
    {
      // The length check keeps a lone quote character out of exact mode, where stripping two
      // characters from it would throw.
      if (pattern.Length > 1 && pattern.StartsWith("\"") && pattern.EndsWith("\""))
      {
        return MatchMode.Exact;
      }

      // Exact mode is tested first, so a quoted "*.cs" is matched literally rather than as an
      // extension.
      if (pattern.Contains(EXTENSION_PATTERN))
      {
        return MatchMode.Extension;
      }

      return MatchMode.Default;
    }

    static StringComparison mStringComparison =
      PlatformIdentifier.IsWindows() ?
        StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    static System.Collections.Generic.IComparer<string> mStringComparer =
      PlatformIdentifier.IsWindows() ?
        StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    static string EXTENSION_PATTERN = "*.";
  }
}
