/*
 * Turns a target path into one relative to a directory. It splits both paths on the given
 * separator and counts their shared leading segments. It then emits one parent step for each
 * remaining directory segment, followed by the target's remaining segments. An empty fromDir, a
 * UNC target, or paths with no shared first segment come back unchanged, and identical paths give
 * ".".
 */
using System.Collections.Generic;
using System.Text;

namespace Codice.Client.Common
{
  public class RelativePathMaker
  {
    public static string MakeRelative(string fromDir, string targetPath, char dirSep)
    {
      if (string.IsNullOrEmpty(fromDir))
        return targetPath;

      if (PathHelper.GetPathComparer().Equals(fromDir, targetPath))
        return RELATIVE_PATH_CURRENT;

      if (IsNetworkLocation(targetPath))
        return targetPath;

      string result = ConvertToCurrentLocationRelative(
          fromDir, targetPath, dirSep);

      // This is reached when the paths differ only by trailing separators, such as "/a/b/" against
      // "/a/b", because every segment is shared and nothing gets appended.
      if (result.Equals(string.Empty))
        return RELATIVE_PATH_CURRENT;

      return result;
    }

    static string ConvertToCurrentLocationRelative(
        string fromDir, string targetPath, char dirSep)
    {
      // Example with '/': from "/a/b/c" to "/a/d", the segments are ["",a,b,c] and ["",a,d].
      // levelCount becomes 2, two ".." steps are added, then "d", giving "../../d".
      string[] aDirs = fromDir.TrimEnd(dirSep).Split(dirSep);
      string[] bDirs = targetPath.TrimEnd(dirSep).Split(dirSep);

      if (aDirs.Length == 0 || bDirs.Length == 0)
        return targetPath;

      int levelCount = 0;
      int minLength = aDirs.Length < bDirs.Length ? aDirs.Length : bDirs.Length;
      IEqualityComparer<string> pathComparer = PathHelper.GetPathComparer();

      for (int i = 0; i < minLength; i++)
      {
        if (!pathComparer.Equals(aDirs[i], bDirs[i]))
          break;

        levelCount++;
      }

      if (levelCount == 0)
        return targetPath;

      StringBuilder sb = new StringBuilder();

      for (int i = levelCount; i < aDirs.Length; i++)
      {
        sb.Append(RELATIVE_PATH_PARENT + dirSep);
      }

      for (int i = levelCount; i < bDirs.Length; i++)
      {
        sb.Append(bDirs[i] + dirSep);
      }

      return sb.ToString().TrimEnd(dirSep);
    }

    static bool IsNetworkLocation(string wkPath)
    {
      if (wkPath.Length <= 2)
        return false;

      if (wkPath[0] == '\\' && wkPath[1] == '\\')
        return true;

      return false;
    }

    const string RELATIVE_PATH_CURRENT = ".";
    const string RELATIVE_PATH_PARENT = "..";
  }
}
