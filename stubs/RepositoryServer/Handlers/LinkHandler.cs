// STAND-IN: the repository server's LinkHandler (IServerLinkHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class LinkHandler : IServerLinkHandler
    {
        public LinkHandler(Store store)
        {
            mStore = store;
        }

        public LinkInfo GetLinkInfo(
          uint orgId,
          RepId repId,
          Int64 linkId,
          System.Guid trId,
          SEID user,
          string clientMachine)
        {
            throw new NotSupportedException("GetLinkInfo");
        }

        public LinkInfo[] GetLinkList(
          uint orgId,
          RepId repId,
          System.Guid trId,
          SEID user,
          string clientMachine)
        {
            throw new NotSupportedException("GetLinkList");
        }

        readonly Store mStore;
    }
}
