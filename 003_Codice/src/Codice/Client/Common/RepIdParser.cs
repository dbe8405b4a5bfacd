/*
 * Parses a repository id from text. The text is either a plain unsigned number, or two numbers
 * joined by an underscore, where the second becomes DeprecatedModuleId. Anything that fails to
 * parse yields RepId.Invalid.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
  public class RepIdParser
  {
    public static RepId FromString(string strRepId)
    {
      if (strRepId.IndexOf('_') == -1)
        return ParseRepository(strRepId);

      return ParseRepositoryModule(strRepId);
    }

    static RepId ParseRepository(string strRepId)
    {
      uint repId = 0;

      if (uint.TryParse(strRepId, out repId))
        return new RepId(repId);

      return RepId.Invalid;
    }

    static RepId ParseRepositoryModule(string strRepId)
    {
      string[] strIds = strRepId.Split(SEPARATOR);

      if (strIds == null || strIds.Length == 0)
        return RepId.Invalid;

      uint repId;
      if (!uint.TryParse(strIds[0], out repId))
        return RepId.Invalid;

      uint moduleId;
      // Splitting a string that contains '_' always gives at least two parts, so index 1 exists.
      // For "12_3" the result is Id 12 with module 3, and any parts after the second are ignored.
      if (!uint.TryParse(strIds[1], out moduleId))
        return RepId.Invalid;

      return new RepId()
      {
        Id = repId,
        DeprecatedModuleId = moduleId
      };
    }

    static char[] SEPARATOR = new char[] { '_' };
  }
}
