// STAND-IN: the link types of the stand-in repository server (stubs/RepositoryServer) that merge
// links are (merge, cherrypick, ...), numbered as MergeType, which "find merge where type = '...'"
// resolves; no other link type exists.
using System;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class LinkHandler
    {
        public LinkInfo GetLinkInfoByName(
            uint orgId, RepId repId, string linkName, Guid trId, SEID user, string clientMachine)
        {
            int type = Array.IndexOf(FindQuery.MergeLinkNames, linkName);
            if (type < 0)
                return null;

            LinkInfo result = new LinkInfo();
            lock (mStore)
                mStore.GetRepository(repId).Init(result, type, Guid.Empty, DateTime.UtcNow);
            result.Name = linkName;
            return result;
        }
    }
}
