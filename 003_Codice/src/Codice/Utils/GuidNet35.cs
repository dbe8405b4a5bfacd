/*
 * Forwards to Guid.TryParse, which leaves result as Guid.Empty when parsing fails.
 */
using System;

namespace Codice.Utils
{
    public static class GuidNet35
    {
        public static bool TryParse(string input, out Guid result)
        {
            return Guid.TryParse(input, out result);
        }
    }
}
