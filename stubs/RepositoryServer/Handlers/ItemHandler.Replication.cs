// STAND-IN: the item calls of the stand-in repository server (stubs/RepositoryServer) that a
// package export makes: one segment of one revision's data, as GetObjectsData answers it.
using System;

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
    }
}
