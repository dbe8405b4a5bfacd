/*
 * Parses a purge id as a Guid; on invalid text it returns false and Guid.Empty.
 */
using System;

namespace Codice.Client.Cm.Commands
{
    internal static class TryParsePurgeId
    {
        internal static bool TryParse(
            string str,
            out Guid value)
        {
            return Guid.TryParse(str, out value);
        }
    }
}
