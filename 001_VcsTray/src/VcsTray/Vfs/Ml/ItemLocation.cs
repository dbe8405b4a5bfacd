/*
 * Names a repository on a server and defines equality for locations. Two locations are equal when
 * their RepIds are equal by RepId's own Equals and their server names match by an ordinal,
 * case-sensitive comparison. The hash multiplies the hashes of the two parts, so equal locations
 * hash alike.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace VcsTray.Vfs.Ml
{
    internal class ItemLocation
    {
        internal readonly RepId RepId;
        internal readonly string Server;

        internal ItemLocation(RepId repId, string server)
        {
            RepId = repId;
            Server = server;
        }
    }

    internal class ItemLocationEqualityComparer : IEqualityComparer<ItemLocation>
    {
        bool IEqualityComparer<ItemLocation>.Equals(ItemLocation x, ItemLocation y)
        {
            if (object.ReferenceEquals(x, y))
                return true;

            if (!x.RepId.Equals(y.RepId))
                return false;

            return string.Equals(x.Server, y.Server, StringComparison.Ordinal);
        }

        int IEqualityComparer<ItemLocation>.GetHashCode(ItemLocation obj)
        {
            return obj.RepId.GetHashCode() * obj.Server.GetHashCode();
        }
    }
}
