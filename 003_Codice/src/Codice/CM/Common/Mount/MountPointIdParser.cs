/*
 * Converts a chain of mount ids to and from a dotted string of GUIDs, root first, where each id
 * after the first is nested under the one before it. GetString walks Parent links upward, and
 * Parse rebuilds the chain downward from the root, so the two are inverses.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Mount
{
    public static class MountPointIdParser
    {
        // sample mount string: <ws_guid>.<rep_guid>.<rep_guid>.<rep_guid>
        public static string GetString(MountPointId mountId)
        {
            // A null id gives an empty string, and Parse maps an empty string back to null.
            if (mountId == null)
                return string.Empty;

            if (mountId.Parent == null)
                return mountId.Id.ToString();

            Stack<string> mount = new Stack<string>();

            // Walking from the leaf up pushes the root last, and ToArray yields stack items top
            // first, so the root comes first: leaf C under B under root A gives "A.B.C".
            for (; mountId != null; mountId = mountId.Parent)
            {
                mount.Push(mountId.Id.ToString());
            }

            return string.Join(".", mount.ToArray());
        }

        public static MountPointId Parse(string mountIdStr)
        {
            if (string.IsNullOrEmpty(mountIdStr))
                return null;

            string[] guids = mountIdStr.Split('.');

            // Each part must be a well-formed GUID, because new Guid throws FormatException
            // otherwise.
            MountPointId result = MountPointId.BuildRootFromSerialization(new Guid(guids[0]));
            for (int i = 1; i < guids.Length; i++)
                result = MountPointId.BuildForXlink(new Guid(guids[i]), result);

            return result;
        }
    }
}
