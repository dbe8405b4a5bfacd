// STAND-IN: the repository server's TriggerHandler (IServerTriggerHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class TriggerHandler : IServerTriggerHandler
    {
        public TriggerHandler(Store store)
        {
            mStore = store;
        }

        public TriggerInfo GetTriggerById(
            uint orgId,
            long id,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetTriggerById");
        }

        public void ExecuteAfterTrigger(
            uint orgId,
            Guid triggerTrId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ExecuteAfterTrigger");
        }

        readonly Store mStore;
    }
}
