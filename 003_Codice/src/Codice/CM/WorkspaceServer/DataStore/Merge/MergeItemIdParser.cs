/*
 * Turns a stored item id into a boxed long when it parses as one, otherwise into a Guid; other
 * text makes the Guid constructor throw.
 */
using System;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    internal static class MergeItemIdParser
    {
        internal static object Parse(string id)
        {
            long lngId;

            if (long.TryParse(id, out lngId))
            {
                return lngId;
            }
            else
            {
                Guid guid = new Guid(id);
                return guid;
            }
        }
    }
}
