/*
 * Parses a working mode name ignoring case. Null or unknown text, or any other parse failure,
 * falls back to NameWorkingMode.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
  public static class SEIDWorkingModeConverter
  {
    public static SEIDWorkingMode GetEnumWorkingMode(string mode)
    {
      try
      {
        return (SEIDWorkingMode)Enum.Parse(typeof(SEIDWorkingMode), mode, true);
      }
      catch
      {
        return SEIDWorkingMode.NameWorkingMode;
      }
    }
  }
}
