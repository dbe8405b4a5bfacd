// STAND-IN: the item calls of the stand-in repository server (stubs/RepositoryServer) that a
// package export makes (one segment of one revision's data, as GetObjectsData answers it) and
// that fast-export and sync make (the merge links of a repository).
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public DataPacket GetObjectData(
            uint orgId, RepId repId, long revId, EnumDataType dataType, ulong segment,
            Guid trId, SEID user, string clientMachine)
        {
            return GetObjectsData(orgId, repId, new long[] { revId }, new EnumDataType[] { dataType },
                new ulong[] { segment }, trId, user, clientMachine);
        }

        // The stand-in keeps no merge links yet: none are answered.
        public IList<MergeLink> GetMergeLinks(
            uint orgId, RepId repId, ulong fromUtcTicks, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                mStore.GetRepository(repId);
            return new List<MergeLink>();
        }
    }
}
